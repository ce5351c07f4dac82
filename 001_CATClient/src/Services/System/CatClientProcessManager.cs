using System;
using System.Diagnostics;

namespace PrinoVan.Services.System
{
    public static class CatClientProcessManager
    {
        /// <summary>
        /// Writes the running CAT Client processes (this one included) to the log.
        /// </summary>
        public static void LogCatProcesses()
        {
            // Any failure is only logged; this method never throws.
            try
            {
                using Process current = Process.GetCurrentProcess();
                // Lists every process with the same executable name as this one, the current
                // process included.
                Process[] processes = Process.GetProcessesByName(current.ProcessName);
                Debug.WriteLine($"Running \"{current.ProcessName}\" processes: {processes.Length}");
                foreach (Process process in processes)
                {
                    // Each Process is disposed after logging; the current one is disposed by the
                    // using above.
                    using (process)
                    {
                        // Wrapped per field so one unreadable process does not end the listing
                        // through the outer catch.
                        string startTime = TryGet(() => process.StartTime.ToString("O"));
                        string path = TryGet(() => process.MainModule.FileName);
                        string self = process.Id == current.Id ? " (this process)" : "";
                        Debug.WriteLine($"Process {process.Id}{self}: session {process.SessionId}, started {startTime}, path {path}");
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Could not list CAT Client processes: {e}");
            }
        }

        private static string TryGet(Func<string> getValue)
        {
            try
            {
                return getValue();
            }
            catch (Exception e)
            {
                // Processes of other users or sessions can't be read
                return $"(unknown: {e.Message})";
            }
        }
    }
}
