/*
 * Event data that wraps one JobProgressData report.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class JobProgressEventArgs : EventArgs
    {
        public JobProgressData JobProgress { get; set; }
    }
}
