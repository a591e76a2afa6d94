/*
 * Event data listing the minions that are present, with a time stamp and organization id. The
 * constructor stores the given sequence itself and fills all three properties, which can still be
 * set afterwards.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class MinionsPresentEventArgs : EventArgs
    {
        public MinionsPresentEventArgs(IEnumerable<string> presentMinions, DateTime stamp, string orgId)
        {
            PresentMinions = presentMinions;
            Stamp = stamp;
            OrgId = orgId;
        }

        public IEnumerable<string> PresentMinions { get; set; }

        public DateTime Stamp { get; set; }
        
        public string OrgId { get; set; }
    }
}
