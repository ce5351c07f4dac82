using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Printing;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace PrinoVan.Service.SpoolListenerService
{
    /// <summary>
    /// Takes the print jobs of each printer of <see cref="Configuration.SpoolListenerConfigs"/> from the Windows spooler
    /// and uploads each one with the interface token of its configuration.
    /// </summary>
    /// <remarks>
    /// How the job data is taken: the listened printer is set to keep printed documents (<see cref="PrintQueue.KeepPrintedJobs"/>),
    /// so every job stays in the queue after the printer has printed it. The queue is polled; the spool data of each printed job is
    /// read through the spooler (OpenPrinter with "printer name,Job id" and ReadPrinter), written to the output folder,
    /// the job is deleted from the queue and the file is uploaded. Failed uploads are kept and retried.
    /// </remarks>
    internal class SpoolListenerService : ServiceBase
    {
        public const string SERVICE_NAME = "CATClientSpoolListenerService";
        public const string DISPLAY_NAME = "CAT Client Spool Listener Service";

        private const int BUFFER_SIZE = 81920;
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        private CancellationTokenSource _cts;

        private static readonly string OutputDirectory = Path.Combine(Path.GetTempPath(), "cat-client-spool-listener");
        private static readonly string FailedUploadsDirectoryPath = Path.Combine(Path.GetTempPath(), "cat-client-spool-listener-failed-uploads");
        private static readonly HashSet<string> _currentlyHandledFiles = new HashSet<string>();

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ReadPrinter(IntPtr hPrinter, [Out] byte[] pBuf, int cbBuf, out int pNoBytesRead);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary> 
        /// Required designer variable. 
        /// </summary>
        private IContainer components = null;

        public SpoolListenerService()
        {
            InitializeComponent();

            ServiceName = SERVICE_NAME;
            EventLog.Log = "Application";
            CanHandlePowerEvent = false;
            CanHandleSessionChangeEvent = false;
            CanPauseAndContinue = true;
            CanShutdown = false;
            _cts = new CancellationTokenSource();
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(OutputDirectory);
            var ct = _cts.Token;
            Task.Run(() => StartListeners(ct), ct);
            Task.Run(() => RetryFailedUploads(ct), ct);
        }

        private void StartListeners(CancellationToken ct)
        {
            var tasks = new List<Task>();
            foreach (var spoolListenerConfig in IoC.ConfigurationProvider.Instance.SpoolListenerConfigs)
            {
                var config = spoolListenerConfig;
                tasks.Add(Task.Run(() => ListenToPrinter(config, ct)));
            }

            if (tasks.Count == 0)
            {
                Debug.WriteLine("Not listening to any printer. Stopping");
                Stop();
            }
        }

        private static void ListenToPrinter(SpoolListenerConfig config, CancellationToken ct)
        {
            PrintQueue printQueue = null;
            LocalPrintServer printServer = null;

            try
            {
                printServer = new LocalPrintServer();
                printQueue = new PrintQueue(printServer, config.PrinterName, PrintSystemDesiredAccess.AdministratePrinter);
                if (!printQueue.KeepPrintedJobs)
                {
                    SetKeepPrintedJobs(config.PrinterName);
                    Debug.WriteLine($"Printer \"{config.PrinterName}\" set to keep printed documents");
                }

                Debug.WriteLine($"Listening to printer \"{config.PrinterName}\"");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error trying to listen to printer \"{config.PrinterName}\":");
                Debug.WriteLine(ex);
                printQueue?.Dispose();
                printServer?.Dispose();
                return;
            }

            using (printServer)
            using (printQueue)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        printQueue.Refresh();
                        foreach (var job in printQueue.GetPrintJobInfoCollection())
                        {
                            using (job)
                            {
                                if (job.IsSpooling || job.IsDeleting || !(job.IsPrinted || job.IsCompleted))
                                    continue;

                                try
                                {
                                    TakePrintJob(job, config);
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine(ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex);
                    }

                    ct.WaitHandle.WaitOne(PollInterval);
                }
            }

            Debug.WriteLine($"Stopped listening to printer \"{config.PrinterName}\"");
        }

        private static void SetKeepPrintedJobs(string printerName)
        {
            var wqlPrinterName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{wqlPrinterName}'"))
            {
                foreach (var printer in searcher.Get().Cast<ManagementObject>())
                {
                    printer["KeepPrintedJobs"] = true;
                    printer.Put();
                }
            }
        }

        private static void TakePrintJob(PrintSystemJobInfo job, SpoolListenerConfig config)
        {
            var fileName = string.IsNullOrWhiteSpace(job.Name) ? TcpPrinterService.TcpPrinterService.GetRandomFileName() : job.Name;
            var filePath = MiscUtils.GetFileNameWithCounter(Path.Combine(OutputDirectory, MiscUtils.ReplaceInvalidFileNameChars(fileName) + ".prt"));

            lock (_currentlyHandledFiles)
            {
                _currentlyHandledFiles.Add(filePath);
                Debug.WriteLine("Added file to currently handled: " + filePath);
            }

            try
            {
                Debug.WriteLine($"Taking job {job.JobIdentifier} (\"{job.Name}\") of printer \"{config.PrinterName}\" to file: {filePath}");
                SaveJobData(config.PrinterName, job.JobIdentifier, filePath);
                job.Cancel();
                Debug.WriteLine($"Saved file in: {filePath}; Size: {new FileInfo(filePath).Length}; Deleted job {job.JobIdentifier}");
            }
            catch
            {
                File.Delete(filePath);
                lock (_currentlyHandledFiles)
                {
                    _currentlyHandledFiles.Remove(filePath);
                }
                throw;
            }

            Task.Run(() => Upload(filePath, config.InterfaceToken)).ConfigureAwait(false);
        }

        private static void SaveJobData(string printerName, int jobId, string filePath)
        {
            if (!OpenPrinter($"{printerName},Job {jobId}", out var jobHandle, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    var buffer = new byte[BUFFER_SIZE];
                    while (true)
                    {
                        if (!ReadPrinter(jobHandle, buffer, buffer.Length, out var bytesRead))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        if (bytesRead == 0)
                            break;
                        fileStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            finally
            {
                ClosePrinter(jobHandle);
            }
        }

        private static async Task Upload(string filePath, string interfaceToken)
        {
            try
            {
                if (!await TcpPrinterService.TcpPrinterService.UploadFile(filePath, interfaceToken))
                    AddFileToFailedUploads(filePath, interfaceToken);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                AddFileToFailedUploads(filePath, interfaceToken);
            }
            finally
            {
                lock (_currentlyHandledFiles)
                {
                    _currentlyHandledFiles.Remove(filePath);
                    Debug.WriteLine("Removed file from currently handled: " + filePath);
                }
            }
        }

        private static async Task RetryFailedUploads(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(OutputDirectory))
                    {
                        var failedUploadFileName = Path.Combine(FailedUploadsDirectoryPath, Path.GetFileName(file));
                        bool fileIsCurrentlyHandled;
                        lock (_currentlyHandledFiles)
                        {
                            fileIsCurrentlyHandled = _currentlyHandledFiles.Contains(file);
                        }
                        if (fileIsCurrentlyHandled)
                        {
                            Debug.WriteLine("File is currently being handled: " + file);
                            continue;
                        }

                        if (!File.Exists(failedUploadFileName))
                        {
                            Debug.WriteLine("Failed file doesn't exist: " + failedUploadFileName);
                            continue;
                        }

                        var interfaceToken = File.ReadAllText(failedUploadFileName);

                        if (await TcpPrinterService.TcpPrinterService.UploadFile(file, interfaceToken, true))
                            File.Delete(failedUploadFileName);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error trying to reupload failed uploads: {ex}");
                }

                try { await Task.Delay(300_000, ct); }
                catch (TaskCanceledException) { }
            }
        }

        private static void AddFileToFailedUploads(string filePath, string interfaceToken)
        {
            var filePathInFailedUploads = Path.Combine(FailedUploadsDirectoryPath, Path.GetFileName(filePath));
            Directory.CreateDirectory(FailedUploadsDirectoryPath);

            File.WriteAllText(filePathInFailedUploads, interfaceToken);
            Debug.WriteLine($"Added file to failed uploads: {filePathInFailedUploads}");
        }

        protected override void OnStop()
        {
            _cts.Cancel();
            Debug.WriteLine("Stopped");
        }

        protected override void OnPause()
        {
            _cts.Cancel();
            Debug.WriteLine("Paused");
        }

        protected override void OnContinue()
        {
            _cts = new CancellationTokenSource();
            OnStart(Array.Empty<string>());
            Debug.WriteLine("Continued");
        }

        internal void TestService()
        {
            OnStart(Array.Empty<string>());
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = SERVICE_NAME;
        }

        #endregion
    }
}
