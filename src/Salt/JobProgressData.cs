/*
 * Progress report for one job, pairing the Id and Jid values with a free-form dictionary of
 * progress values.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class JobProgressData
    {
        public string Id { get; set; }
        public string Jid { get; set; }
        public IDictionary<string, object> ProgressInfo { get; set; }
    }
}
