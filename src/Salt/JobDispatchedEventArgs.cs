/*
 * Event data that wraps the JobEntry of a job that has been dispatched.
 */
using System;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class JobDispatchedEventArgs : EventArgs
    {
        public JobEntry Job { get; set; }
    }
}
