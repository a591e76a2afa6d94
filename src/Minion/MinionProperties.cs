using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion properties DTO.
    /// </summary>
    public class MinionProperties : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Minion properties dictionary, which holds arbitray key value pairs set on a minion.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }
    }
}
