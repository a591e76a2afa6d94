/*
 * Event data for a minion that connected, with the time stamp of the connection and the
 * organization id.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class MinionConnectedEventArgs : EventArgs
    {
        public string MinionId { get; set; }

        public DateTime Stamp { get; set; }
        
        public string OrgId { get; set; }
    }
}
