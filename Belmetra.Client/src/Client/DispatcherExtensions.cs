using System;
using System.Windows.Threading;

namespace Belmetra.Client
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Invokes an action on the Dispatcher (fire and forget) with exception handling.
        /// Uses InvokeAsync internally which is safe from deadlocks.
        /// </summary>
        /// <param name="dispatcher">The WPF Dispatcher</param>
        /// <param name="action">The action to execute</param>
        public static void InvokeSafeAsync(this Dispatcher dispatcher, Action action)
        {
            // The work is queued and not awaited, so exceptions from action are only logged and
            // never reach the caller.
            dispatcher.InvokeAsync(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.Error($"Exception in Dispatcher.InvokeSafeAsync", e);
                }
            });
        }

        /// <summary>
        /// Invokes an action on the Dispatcher with custom priority and exception handling.
        /// Uses InvokeAsync internally which is safe from deadlocks.
        /// </summary>
        /// <param name="dispatcher">The WPF Dispatcher</param>
        /// <param name="action">The action to execute</param>
        /// <param name="priority">The dispatcher priority</param>
        public static void InvokeSafeAsync(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
        {
            // Same as the overload above, but queued at the given priority.
            dispatcher.InvokeAsync(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.Error($"Unhandled exception in Dispatcher.InvokeSafeAsync", e);
                }
            }, priority);
        }
    }
}
