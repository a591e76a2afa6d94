using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// Response to a retrieve event request.
    /// </summary>
    public class RetrieveEventsResponse
    {
        /// <summary>
        /// Constructs instance of <see cref="RetrieveEventsResponse"/> for specified response.
        /// </summary>
        /// <param name="events">Event objects from event service.</param>
        public RetrieveEventsResponse(IEnumerable<RetrieveEventModel> events)
        {
            // Filled from the "events" array by constructor binding. A missing array leaves Events
            // null.
            Events = events;
        }

        /// <summary>
        /// Gets the batch of events that were retrieved.
        /// </summary>
        public IEnumerable<RetrieveEventModel> Events { get; set; }
    }
}
