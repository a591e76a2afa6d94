using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion sysapi data property DTO.
    /// </summary>
    public class MinionObjectListDataProperty : MinionBaseTimestampProperty
    {
        /// <summary>
        /// Items reported by the minion's sysapi, kept untyped.
        /// </summary>
        public List<object> Data { get; set; }
    }
}
