/*
 * Event data listing the minions that were lost, with a time stamp and organization id. The
 * constructor stores the given sequence itself and fills all three properties, which can still be
 * set afterwards.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class MinionsDisconnectedEventArgs : EventArgs
    {
        public MinionsDisconnectedEventArgs(IEnumerable<string> lostMinions, DateTime stamp, string orgId)
        {
            LostMinions = lostMinions;
            Stamp = stamp;
            OrgId = orgId;
        }

        public IEnumerable<string> LostMinions { get; set; }

        public DateTime Stamp { get; set; }
        
        public string OrgId { get; set; }
    }
}
