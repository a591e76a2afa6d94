/*
 * Holds minion connection statuses together with one timestamp for the whole set. Both are fixed
 * at construction, and the sequence is kept as passed rather than copied.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;


namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltMinionsConnectionStatus
    {
        public IEnumerable<MinionConnectionStatus> Minions { get; }
        public DateTime Timestamp { get; }

        public SaltMinionsConnectionStatus(IEnumerable<MinionConnectionStatus> minions, DateTime timestamp)
        {
            Minions = minions;
            Timestamp = timestamp;
        }
    }
}
