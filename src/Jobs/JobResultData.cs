using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Data type ascribed to results of jobs sent back from Minion Agent
    /// </summary>
    public class JobResultData
    {
        /// <summary>
        /// Property names mirror the job result fields; Return, RetCode and Success are parallel
        /// lists, one entry per executed function.
        /// </summary>
        public string Id { get; set; }
        public string Jid { get; set; }
        public IDictionary<string, object> Metadata { get; set; }
        public IList<object> Return { get; set; }
        public IList<int> RetCode { get; set; }
        public IList<bool> Success { get; set; }
    }
}
