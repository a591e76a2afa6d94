using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion base timestamp property DTO.
    /// </summary>
    public class MinionBaseTimestampProperty
    {
        /// <summary>
        /// Shared base for minion properties that record when their data last changed.
        /// </summary>
        public DateTime LastUpdatedTimestamp { get; set; }
    }
}
