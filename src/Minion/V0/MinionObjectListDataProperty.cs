using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Minion object list data
    /// </summary>
    public class MinionObjectListDataProperty : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Gets or sets the data
        /// </summary>
        public List<object> Data { get; set; }
    }
}
