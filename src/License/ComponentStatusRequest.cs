namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Status of a component checkout request.
    /// </summary>
    public class ComponentStatusRequest
    {
        /// <summary>
        /// Name of the component.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Version of the component.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Initializes an instance of <see cref="ComponentStatusRequest"/>.
        /// </summary>
        /// <param name="name">Name of the component.</param>
        /// <param name="version">Version of the component.</param>
        public ComponentStatusRequest(string name, string version)
        {
            // Unlike ComponentStatus, a null or empty name or version is accepted here without any
            // check.
            Name = name;
            Version = version;
        }
    }
}
