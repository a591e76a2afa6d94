using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// Events stay available until acknowledged, so one not acknowledged may be retrieved again.
    /// </summary>
    public interface IEventsServiceClient
    {
        /// <summary>
        /// Retrieves up to count presently-available events.
        /// </summary>
        /// <param name="count">A positive non-zero integer &lt; 1000.</param>
        Task<RetrieveEventsResponse> RetrieveEvents(string orgId, string apiKey, int count);

        /// <summary>
        /// Acknowledges an event, removing it from the list available to this org,
        /// even if queued by more than one event producer.
        /// </summary>
        Task AcknowledgeEvent(string orgId, string apiKey, string eventId);
    }
}
