using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion dictionary data property DTO.
    /// </summary>
    public class MinionDictionaryDataProperty : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Free-form key value data such as grains, status or feeds.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
    }
}
