using System.Collections.Generic;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Discovery
{
    /// <summary>
    /// Information about the result of a system discovery execution.
    /// </summary>
    public class DiscoveredSystemsResult
    {
        /// <summary>
        /// The list of systems discovered.
        /// </summary>
        public IEnumerable<MinionInfoModel> DiscoveredSystems { get; set; }

        /// <summary>
        /// Gets a value indicating whether there was an error during the discovery.
        /// </summary>
        public bool HasError => StatusCode != 0;

        /// <summary>
        /// Gets or sets the exit status code of system discovery execution.
        /// </summary>
        public int StatusCode { get; set; }
    }
}
