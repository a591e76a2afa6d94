namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// An event retrieved from the SLE Events Service.
    /// </summary>
    public class RetrieveEventModel
    {
        /// <summary>
        /// Constructs instance of <see cref="RetrieveEventModel"/>.
        /// </summary>
        public RetrieveEventModel(string id, string orgId, string name, string data)
        {
            // Deserialization binds JSON properties to these constructor parameters by name, and
            // fields missing from the JSON become null.
            Id = id;
            OrgId = orgId;
            Name = name;
            Data = data;
        }

        /// <summary>
        /// Gets or sets identifier to retrieve a particular event,
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets SLE organization id that this event is published to.
        /// </summary>
        public string OrgId { get; set; }

        /// <summary>
        /// Gets or sets name of the event.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets event data.
        /// </summary>
        public string Data { get; set; }
    }
}
