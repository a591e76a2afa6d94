namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// Request to retrieve events from the SLE Events Service.
    /// </summary>
    public class RetrieveEventsRequest
    {
        /// <summary>
        /// Constructs instance of <see cref="RetrieveEventsRequest"/>.
        /// </summary>
        /// <param name="maxBatchSize">Max batch size for events to retrieve.</param>
        public RetrieveEventsRequest(int maxBatchSize)
        {
            // Serialized as {"maxBatchSize": n}. The service decides how to treat zero or negative
            // values.
            MaxBatchSize = maxBatchSize;
        }

        /// <summary>
        /// Gets or sets the maximum number of events to retrieve.
        /// </summary>
        public int MaxBatchSize { get; set; }
    }
}
