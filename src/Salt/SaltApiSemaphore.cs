/*
 * Wraps a SemaphoreSlim so that awaiting Wait callers are completed in queue order: each call
 * enqueues its own completion source, and whenever the semaphore grants a slot, the oldest queued
 * source is completed rather than necessarily the caller's own. Release hands slots back to the
 * underlying semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public sealed class SaltApiSemaphore : IDisposable
    {
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Holds one pending completion source per Wait call, oldest first; an entry leaves the
        /// queue only when a semaphore slot is acquired.
        /// </summary>
        private ConcurrentQueue<TaskCompletionSource<bool>> _queue = new ConcurrentQueue<TaskCompletionSource<bool>>();

        public SaltApiSemaphore(int initialCount)
        {
            _semaphore = new SemaphoreSlim(initialCount);
        }

        public SaltApiSemaphore(int initialCount, int maxCount)
        {
            _semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public async Task Wait()
        {
            await WaitTask().ConfigureAwait(false);
        }

        private Task WaitTask()
        {
            // a new TaskCompletionSource to attach the return task to
            var waiter = new TaskCompletionSource<bool>();

            // enqueue the task
            _queue.Enqueue(waiter);

            // wait on the semaphore
            _semaphore.WaitAsync().ContinueWith(_ =>
            {
                // upon return, set the result of the enqueued task to true
                if (_queue.TryDequeue(out var oldestWaiter))
                    oldestWaiter.SetResult(true);
            }, TaskScheduler.Default);

            // return the new task
            return waiter.Task;
        }

        /// <summary>
        /// Each released slot lets one pending semaphore wait finish, whose continuation then
        /// completes the oldest queued waiter.
        /// </summary>
        public void Release()
        {
            _semaphore.Release();
        }

        public void Release(int count)
        {
            _semaphore.Release(count);
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
