/*
 * Event data for changed network settings on a minion, with the changes given as a name-to-value
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class NetworkSettingsChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        public string OrgId { get; set; }
        public IDictionary<string, object> Changes { get; set; }
    }
}
