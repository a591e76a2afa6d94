/*
 * Declares a disposable contract for asynchronously running a job of type TJob, raising an async
 * event when a job is dispatched and cancelling execution of given job entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public interface IExecutor<TJob> : IDisposable
    {
        Task ExecuteAsync(TJob job);

        event AsyncEventHandler<JobDispatchedEventArgs> JobDispatched;
        void CancelExecution(IEnumerable<JobEntry> jobEntries);
    }
}
