/*
 * Event data for a package change reported at a path on one minion within an organization.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class PackagesChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        public string OrgId { get; set; }
        public string Path { get; set; }
        public string Change { get; set; }
    }
}
