/*
 * Event data that wraps the JobResultData of a job that has completed.
 */
using System;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class JobCompletedEventArgs : EventArgs
    {
        public JobResultData JobResult { get; set; }
    }
}
