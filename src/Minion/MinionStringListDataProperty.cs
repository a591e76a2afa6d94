/*
 * Data class that carries a list of strings on top of the timestamped property base.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionStringListDataProperty : MinionBaseTimestampProperty
    {
        public List<string> Data { get; set; }
    }
}
