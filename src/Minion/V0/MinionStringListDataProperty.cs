using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion string list data
    /// </summary>
    public class MinionStringListDataProperty : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Gets or sets the data
        /// </summary>
        public List<string> Data { get; set; }
    }
}
