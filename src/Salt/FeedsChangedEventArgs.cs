/*
 * Event data for a change reported at a path on one minion within an organization, with the change
 * given as text.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class FeedsChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        public string OrgId { get; set; }
        public string Path { get; set; }
        public string Change { get; set; }
    }
}
