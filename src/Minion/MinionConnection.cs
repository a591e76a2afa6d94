/*
 * Connection record: a state payload plus a last-present time, alongside the inherited
 * last-updated time.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionConnection : MinionBaseTimestampProperty
    {
        public MinionConnectionData Data { get; set; }
        public DateTime LastPresentTimestamp { get; set; }
    }
}
