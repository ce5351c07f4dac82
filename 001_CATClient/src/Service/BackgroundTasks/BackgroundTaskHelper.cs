/*
 * Runs a synchronous or asynchronous delegate and catches any exception it throws instead of
 * passing it to the caller. The exception is written to debug output and reported to App Center
 * Crashes, wrapped in a new exception whose message names the task.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PrinoVan.Service.BackgroundTasks
{
    public static class BackgroundTaskHelper
    {
        public static void ExecuteBackgroundTask(Action action, string taskName = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                HandleException(action, ex, taskName);
            }
        }

        public static async Task ExecuteBackgroundTaskAsync(Func<Task> func, string taskName = null)
        {
            try
            {
                await func();
            }
            catch (Exception ex)
            {
                HandleException(func, ex, taskName);
            }
        }

        private static void HandleException(Delegate @delegate, Exception ex, string taskName)
        {
            // Without a taskName, the label is the declaring type and method name of the
            // delegate's target method, e.g. "Type.Method".
            taskName ??= $"{@delegate.Method.DeclaringType}.{@delegate.Method.Name}";
            Debug.WriteLine($"Error in {taskName}: {ex}");
            Crashes.TrackError(new Exception($"Error in {taskName}", ex));
        }
    }
}
