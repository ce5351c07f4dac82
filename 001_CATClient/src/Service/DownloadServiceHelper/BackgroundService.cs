/*
 * Runs downloads for each DownloadSetting whose UseService matches the given flag, either once or
 * in a background loop that repeats a minute after each pass until cancelled. Start, Stop and
 * Restart coordinate through the static cts and task fields: a non-null cts means a loop is
 * running, Start refuses a second one, and Stop cancels and awaits it. For each setting,
 * DoDownload calls Connector.DownloadDataAndAttachments repeatedly, stores the returned bound as
 * CurrentOldest, and persists progress through SaveCurrentOldests until the setting catches up
 * with its archive cutoff.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Service.DownloadServiceHelper.API;
using PrinoVan.Service.DownloadServiceHelper.RecordTypes;

namespace PrinoVan.Service.DownloadServiceHelper
{
    public static class BackgroundService
    {
        /// <summary>
        /// Non-null from Start until the loop task's finally block clears it; IsRunning reads it.
        /// </summary>
        private static CancellationTokenSource cts;
        private static Task task;

        public static bool IsRunning => cts != null;

        private static async Task DoDownload(bool isService, bool once, CancellationToken ct)
        {
            var downloadSettings = IoC.DownloadSettingsProvider.Instances.Items
                .Where(x => x.UseService == isService).ToList();

            if (downloadSettings.Count <= 0)
            {
                Debug.WriteLine("No DownloadSettings, sleeping.");
                return;
            }

            Debug.WriteLine($"Found {downloadSettings.Count} DownloadSettings");

            foreach (var downloadSetting in downloadSettings)
            {
                // Each pass downloads one window. The loop ends on catch-up or when once is set; a
                // cancellation or HTTP error returns from the whole method, skipping the remaining
                // settings and the save below.
                while (true)
                {
                    var now = DateTime.UtcNow;

                    try
                    {
                        downloadSetting.CurrentOldest = await Connector.DownloadDataAndAttachments(downloadSetting, ct);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                    catch (HttpRequestException e) // Server not reachable, try again on the next run
                    {
                        Debug.WriteLine(e.Message);
                        return;
                    }
                    catch (API.JsonRpc.JsonRpcException e) when (e.Code == 100) // Session Expired
                    {
                        Debug.WriteLine("Odoo Session Expired. Resetting Cookie");
                        downloadSetting.Cookie = null;
                    }

                    // The Connector computes its cutoff slightly after now, so a caught-up bound
                    // ends up just above now minus ArchiveAfterTimeSpan; it is clamped back to
                    // that value and the loop stops.
                    if (downloadSetting.CurrentOldest > now - downloadSetting.ArchiveAfterTimeSpan)
                    {
                        downloadSetting.CurrentOldest = now - downloadSetting.ArchiveAfterTimeSpan;
                        break;
                    }

                    if (once) break;

                    // Saved after each window so progress survives an interruption of a long
                    // catch-up.
                    DownloadSetting.SaveCurrentOldests();
                }

                DownloadSetting.SaveCurrentOldests();
            }
        }

        public static Task RunOnce(bool isService)
        {
            return DoDownload(isService, true, CancellationToken.None);
        }

        public static void Start(bool isService)
        {
            Debug.WriteLine("Starting background service");
            if (cts != null)
            {
                Debug.WriteLine("Background service already running");
                return;
            }

            cts = new CancellationTokenSource();

            task = Task.Run(async () =>
            {
                try
                {
                    // Also stops when cts was cleared, not only when cancelled.
                    while (cts != null && !cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await DoDownload(isService, false, cts.Token);
                            // On Stop the delay throws TaskCanceledException, which is swallowed;
                            // the loop condition then sees the cancellation and exits.
                            await Task.Delay(TimeSpan.FromMinutes(1), cts.Token);
                        }
                        catch (TaskCanceledException) { }
                    }
                }
                finally
                {
                    // Clearing cts here lets IsRunning turn false and a later Start begin a new
                    // loop.
                    if (cts != null)
                    {
                        if (!cts.IsCancellationRequested) cts.Cancel();
                        cts = null;
                    }
                }
                Debug.WriteLine("Background service finished");
            });
        }

        public static async Task Stop()
        {
            Debug.WriteLine("Stopping background service");
            if (cts != null && task != null)
            {
                if (!cts.IsCancellationRequested)
                {
                    Debug.WriteLine("Cancelling background service tasks");
                    cts.Cancel();
                }

                Debug.WriteLine("Stopping background service");
                // Completes only once the current download pass returns and the loop's finally
                // block has run.
                await task;
                Debug.WriteLine("Background service stopped");
            }
            else
            {
                Debug.WriteLine("Background service not running");
            }
        }

        public static void Restart(bool isService)
        {
            // Restart returns at once; the stop and the new start happen on a thread-pool task
            // that is not awaited.
            Task.Run(async () =>
            {
                await Stop();
                Start(isService);
            }).ConfigureAwait(false);
        }
    }
}
