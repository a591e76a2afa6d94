/*
 * Event data that carries a minion's grain values as a name-to-value dictionary, along with the
 * minion and organization ids.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class GrainsChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        public string OrgId { get; set; }
        public IDictionary<string, object> Data { get; set; }
    }
}
