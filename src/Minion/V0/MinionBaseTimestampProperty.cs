using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Base class for Minion data properties
    /// </summary>
    public class MinionBaseTimestampProperty
    {
        /// <summary>
        /// Gets or sets the last updated timestamp
        /// </summary>
        public DateTime LastUpdatedTimestamp { get; set; }
    }
}
