namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// Request to acknowledge event.
    /// </summary>
    public class AcknowledgeEventRequest
    {
        /// <summary>
        /// Constructs instance of <see cref="AcknowledgeEventRequest"/>.
        /// </summary>
        /// <param name="id">Id of event to acknowledge.</param>
        public AcknowledgeEventRequest(string id)
        {
            // Serialized as {"id": ...} under camelCase naming.
            Id = id;
        }

        /// <summary>
        /// Gets ID of event to acknowledge.
        /// </summary>
        public string Id { get; }
    }
}
