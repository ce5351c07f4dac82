/*
 * Lets a running process learn that a newer version has been installed, using a machine-wide named
 * manual-reset event as the signal. WaitForSignal starts a background loop. On its first pass the
 * loop checks once, then it blocks on the event. Each time the event is released it compares the
 * version in a version.txt file one directory above the base directory with this assembly's
 * version, and raises UpdateInstalled when the file's version is higher. SignalUpdate, called from
 * another process, pulses the same named event. Both sides must open the same event name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PrinoVan.Service
{
    public static class UpdateSignalService
    {
        /// <summary>
        /// The "Global\" prefix puts the event in the machine-wide kernel namespace, so processes
        /// in different sessions open the same object.
        /// </summary>
        private const string UPDATE_WAIT_HANDLE_NAME = @"Global\786989e3-c0ad-490c-bc0a-6b9d26b16747";

        /// <summary>
        /// Raised with a null sender on the background task's thread, not on the thread that called
        /// WaitForSignal; the argument is the version read from the file.
        /// </summary>
        public static event EventHandler<Version> UpdateInstalled;

        /// <summary>
        /// Returns at once; the loop runs on a thread-pool task that nobody awaits, so each call
        /// starts one more independent loop.
        /// </summary>
        public static void WaitForSignal()
        {
            // ReSharper disable once UnusedVariable
            var task = Task.Run(async () =>
            {
                // Counts every exception over the loop's lifetime, not only consecutive ones.
                var exceptionCount = 0;
                // Limits the pre-wait check to the first pass, so an update already installed at
                // startup is reported once and is not re-reported after every wait.
                var waited = false;

                while (true)
                {
                    try
                    {
                        if (!waited && IsNewVersion(out var newVersion))
                        {
                            UpdateInstalled?.Invoke(null, newVersion);
                        }

                        // Opens or creates the event anew on each pass; the using declaration
                        // disposes it when the try block is left.
                        using var waitHandle =
                            new EventWaitHandle(false, EventResetMode.ManualReset, UPDATE_WAIT_HANDLE_NAME, out var createdNew);

                        Debug.WriteLine($"Created Event Wait handle object for update signal; Created new: {createdNew}");

                        // Blocks with no timeout until SignalUpdate sets the event.
                        waitHandle.WaitOne();
                        waited = true;

                        Debug.WriteLine("Update signal Wait Handle ended");

                        // Re-reads the file after a signal; if its version is not higher, nothing
                        // is raised and the loop waits again.
                        if (IsNewVersion(out newVersion))
                        {
                            UpdateInstalled?.Invoke(null, newVersion);
                        }
                    }
                    catch (Exception e)
                    {
                        // intentionally not using Debug.Assert here, because would bring up
                        // dialog every time when opening debugger
                        Debug.WriteLine($"Error when using Update Signal Event Wait Handle: {e}");
                        // don't want this to spin out of control forever
                        if (++exceptionCount >= 5)
                        {
                            // After the fifth exception the task ends, and no later signals are
                            // observed by this process.
                            Debug.WriteLine($"Exception count: {exceptionCount}. Not trying again");
                            return;
                        }
                    }
                }
            }).ConfigureAwait(false);
            // ReSharper restore UnusedVariable
        }

        private static bool IsNewVersion(out Version newVersion)
        {
            // Resolves to the parent of the base directory: with base C:\App\1.2.0\ the path ends
            // up as C:\App\version.txt.
            var versionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "version.txt");

            if (!File.Exists(versionFilePath))
            {
                newVersion = null;
                return false;
            }

            var newVersionStr = File.ReadAllText(versionFilePath);
            var newVersionStrSplit = newVersionStr.Split('\\');
            newVersionStr = newVersionStrSplit[0];
            var installedVersion = new Version(newVersionStr);
            var currentVersion = Assembly.GetAssembly(typeof(UpdateSignalService)).GetName().Version;

            if (installedVersion > currentVersion)
            {
                Debug.WriteLine($"New version installed. Current: {currentVersion}; New: {installedVersion}");
                newVersion = installedVersion;
                return true;
            }

            Debug.WriteLine($"No new version installed. Current: {currentVersion}; Newest: {installedVersion}");
            newVersion = null;
            return false;
        }

        /// <summary>
        /// If createdNew is true, no other process holds the event and nobody is waiting, so the
        /// new handle is only disposed. Otherwise Set releases every thread currently waiting, and
        /// Reset closes the event again, so the waiting loops block on their next WaitOne instead
        /// of passing straight through.
        /// </summary>
        public static void SignalUpdate()
        {
            using var waitHandle =
                new EventWaitHandle(false, EventResetMode.ManualReset, UPDATE_WAIT_HANDLE_NAME, out var createdNew);
            if (createdNew)
            {
                Debug.WriteLine("No update signal waiters. Not signaling");
            }
            else
            {
                waitHandle.Set();
                waitHandle.Reset();
            }
        }
    }
}
