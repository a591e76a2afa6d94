using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Represents properties that are internal and should not be sent to the UI.
    /// </summary>
    public class MinionInternalProperties
    {
        /// <summary>
        /// Getter-only, so only deserialization or a constructor can set these values.
        /// </summary>
        public HttpCredentialsStatus HttpCredentialsStatus { get; }

        public DateTime HttpCredentialsStatusUpdatedTimestamp { get; }

        public PillarConfigurationEntry PillarConfiguration { get; internal set; }
    }
}
