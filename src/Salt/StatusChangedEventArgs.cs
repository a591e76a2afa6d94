/*
 * Raised by SaltListenerBase for status updates; Data holds the message's nested data.data
 * dictionary.
 */
using System;
using System.Collections.Generic;
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class StatusChangedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        
        public string OrgId { get; set; }

        public IDictionary<string, object> Data { get; set; }
    }
}
