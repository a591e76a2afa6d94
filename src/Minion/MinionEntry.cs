using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion DTO
    /// </summary>
    public class MinionEntry : ICloneable
    {
        /// <summary>
        /// The id of the minion.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Optional user-defined alias of the minion.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Timestamp of DTO creation date.
        /// </summary>
        public DateTime CreatedTimestamp { get; set; }

        /// <summary>
        /// Time the entry was last changed.
        /// </summary>
        public DateTime LastUpdatedTimestamp { get; set; }

        /// <summary>
        /// Minion connection assertion and timestamp.
        /// </summary>
        public MinionConnection Connected { get; set; }

        /// <summary>
        /// MinionActivation information on minion.
        /// </summary>
        public MinionActivation Activation { get; set; }

        /// <summary>
        /// Minion grains information. Grains are static information about the base operating system
        /// a minion is running including: hardware, network, operating system information, etc.
        /// </summary>
        public MinionDictionaryDataProperty Grains { get; set; }

        /// <summary>
        /// Stores the status of the minion.
        /// </summary>
        public MinionDictionaryDataProperty Status { get; set; }

        /// <summary>
        /// The sysapi reported from the minion.
        /// Stores the cached state of minions api.
        /// </summary>
        public MinionObjectListDataProperty SysApi { get; set; }

        /// <summary>
        /// Package information for a minion.
        /// Stores the cached state of minions packages.
        /// </summary>
        public MinionPackagesDataProperty Packages { get; set; }

        /// <summary>
        /// Stores the cached state of minions feeds.
        /// </summary>
        public MinionDictionaryDataProperty Feeds { get; set; }

        /// <summary>
        /// Keywords attached to the minion.
        /// </summary>
        public MinionStringListDataProperty Keywords { get; set; }

        /// <summary>
        /// Properties associated with the minions ie. "SlNetworkName".
        /// This is a dictionary of key value pairs.
        /// </summary>
        public MinionProperties Properties { get; set; }

        /// <summary>
        /// Groups the minion belongs to.
        /// </summary>
        public MinionStringListDataProperty Groups { get; set; }

        public string Workspace { get; set; }

        public string OrgId { get; set; }

        /// <summary>
        /// Internal state such as HTTP credential status and pillar configuration.
        /// </summary>
        public MinionInternalProperties Internals { get; set; }

        public override string ToString()
        {
            return "id:" + Id;
        }

        /// <summary>
        /// A shallow copy of this object
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Property objects are shared with the source, so mutating one, such as Packages.Data,
            // also changes the original entry; replace whole properties instead.
            return new MinionEntry
            {
                Id = Id,
                Alias = Alias,
                CreatedTimestamp = CreatedTimestamp,
                LastUpdatedTimestamp = LastUpdatedTimestamp,
                Connected = Connected,
                Activation = Activation,
                Grains = Grains,
                Status = Status,
                SysApi = SysApi,
                Packages = Packages,
                Feeds = Feeds,
                Keywords = Keywords,
                Properties = Properties,
                Workspace = Workspace,
                Groups = Groups,
                OrgId = OrgId,
                Internals = Internals
            };
        }
    }
}
