using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion data entry
    /// </summary>
    public class MinionEntry : ICloneable
    {
        /// <summary>
        /// Gets or sets the entity's unique identifier
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the activation data
        /// </summary>
        public ActivationData Activation { get; set; }

        /// <summary>
        /// Gets or sets date and time when minion was activated
        /// </summary>
        public DateTime CreatedTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the last updated date and time
        /// </summary>
        public DateTime LastUpdatedTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the connection state and timestamp data
        /// </summary>
        public MinionConnection Connected { get; set; }

        /// <summary>
        /// Gets or sets the minion grains
        /// </summary>
        public MinionDictionaryDataProperty Grains { get; set; }

        /// <summary>
        /// Gets or sets the minion sysapi
        /// </summary>
        public MinionObjectListDataProperty SysApi { get; set; }

        /// <summary>
        /// Gets or sets the minion workspace packages
        /// </summary>
        public MinionDictionaryDataProperty Packages { get; set; }

        /// <summary>
        /// Gets or sets the minion workspace package feeds
        /// </summary>
        public MinionDictionaryDataProperty Feeds { get; set; }

        /// <summary>
        /// Gets or sets the minion workspace keywords
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// Gets or sets the minion workspace properties
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gets or sets the minion groups
        /// </summary>
        public MinionStringListDataProperty Groups { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Only the Id is included, so logging an entry does not dump grains, packages or
            // properties.
            return "id:" + Id;
        }

        /// <summary>
        /// Clone object
        /// </summary>
        /// <returns>Clone version of object</returns>
        public object Clone()
        {
            // Shallow copy: the nested objects, lists and dictionaries are shared with the source,
            // so mutating them through the clone changes the original. Activation is not copied
            // and stays null on the clone.
            return new MinionEntry()
            {
                Id = Id,
                CreatedTimestamp = CreatedTimestamp,
                LastUpdatedTimestamp = LastUpdatedTimestamp,
                Connected = Connected,
                Grains = Grains,
                SysApi = SysApi,
                Packages = Packages,
                Feeds = Feeds,
                Keywords = Keywords,
                Properties = Properties,
                Groups = Groups
            };
        }
    }
}
