/*
 * Raised by SaltListenerBase for sysapi updates. Data is the list at data.data, or null when the
 * outer data entry is missing.
 */
using System;
using System.Collections.Generic;
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SysapiInfoChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }

        public string OrgId { get; set; }

        public IList<object> Data { get; set; }
    }
}
