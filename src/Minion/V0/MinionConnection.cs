using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion connection data
    /// </summary>
    public class MinionConnection
    {
        /// <summary>
        /// Gets or sets the last updated timestamp
        /// </summary>
        public DateTime LastUpdateTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the connection state
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// Gets or sets the timestamp for state
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
