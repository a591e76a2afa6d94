using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion dictionary data
    /// </summary>
    public class MinionDictionaryDataProperty : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Gets or sets the data
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
    }
}
