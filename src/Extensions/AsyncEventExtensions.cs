using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Extension methods for the <see cref="AsyncEventHandler{TEventArgs}"/> delegate.
    /// </summary>
    public static class AsyncEventExtensions
    {
        /// <summary>
        /// Invokes every handler of the <paramref name="eventHandler"/> chain and waits for all of them to complete.
        /// </summary>
        /// <typeparam name="TEventArgs">Event args type.</typeparam>
        /// <param name="eventHandler">Event handler.</param>
        /// <param name="sender">The sender object.</param>
        /// <param name="eventArgs">Event args.</param>
        /// <returns>Returns an async task.</returns>
        public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> eventHandler, object sender, TEventArgs eventArgs)
        {
            // An event with no subscribers is null, so this completes immediately instead of
            // throwing.
            if (eventHandler == null)
            {
                return Task.CompletedTask;
            }

            // Each subscriber is invoked separately so every returned task can be awaited.
            // Invoking the multicast delegate directly would return only the last handler's task.
            var handlers = eventHandler.GetInvocationList().Cast<AsyncEventHandler<TEventArgs>>();
            var tasks = handlers.Select(it => it(sender, eventArgs));
            // All handlers start before any is awaited, so they run concurrently. A fault in one
            // handler surfaces only after all have finished.
            return Task.WhenAll(tasks);
        }
    }
}
