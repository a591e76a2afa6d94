namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion license data
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// Gets or sets the license name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the license version
        /// </summary>
        public string Version { get; set; }
    }
}
