/*
 * Runs as a Windows service that accepts print jobs over TCP, saves each one to a .prt file in the
 * temp folder, uploads it, and retries failed uploads. OnStart applies an optional protocol
 * override, then starts two background tasks: one opens the listeners and the other retries
 * uploads. Raw configs each get their own port, while all LPR configs share one listener on the
 * LPR port. Every accepted client is handled on its own task and ends in SaveAndUpload. While a
 * file is being written and uploaded, its path sits in a locked shared set, so the retry loop
 * skips it. A failed upload leaves a marker file holding the interface token, and the retry loop
 * reads that marker every five minutes.
 */
using PrinoVan.Enums;
using PrinoVan.IoCHelper;
using PrinoVan.Model.TcpPrinterConfig;
using PrinoVan.Service.TcpPrinterService.Lpr;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrinoVan.Service.TcpPrinterService
{
    internal class TcpPrinterService : ServiceBase
    {
        public const string SERVICE_NAME = "CATClientTCPPrinterService";
        public const string DISPLAY_NAME = "CAT Client TCP Printer Service";

        private CancellationTokenSource _cts;

        /// <summary>
        /// Holds the saved jobs. A job stays here until an upload succeeds and deletes it.
        /// </summary>
        private static readonly string OutputDirectory = Path.Combine(Path.GetTempPath(), "cat-client-tcp-printer");
        /// <summary>
        /// Holds one text file per failed job, with the same file name as the job and the interface
        /// token as its content.
        /// </summary>
        private static readonly string FailedUploadsDirectoryPath = Path.Combine(Path.GetTempPath(), "cat-client-tcp-printer-failed-uploads");
        /// <summary>
        /// Shared between the connection handlers and the retry loop, and accessed only while
        /// locked on itself.
        /// </summary>
        private static readonly HashSet<string> _currentlyHandledFiles = new HashSet<string>();

        /// <summary> 
        /// Required designer variable. 
        /// </summary>
        private IContainer components = null;

        public TcpPrinterService()
        {
            InitializeComponent();

            ServiceName = SERVICE_NAME;
            EventLog.Log = "Application";
            CanHandlePowerEvent = false;
            CanHandleSessionChangeEvent = false;
            CanPauseAndContinue = true;
            CanShutdown = false;
            // The source is replaced in OnContinue, because a cancelled source can't be reused.
            _cts = new CancellationTokenSource();
        }

        protected override void OnStart(string[] args)
        {
            // The override runs first, so a default config it adds is seen by the listeners
            // started below.
            OverrideConfiguration(args);
            Directory.CreateDirectory(OutputDirectory);
            var ct = _cts.Token;
            Task.Run(() => StartRequestHandlers(ct), ct);
            Task.Run(() => RetryFailedUploads(ct), ct);
        }

        private void StartRequestHandlers(CancellationToken ct)
        {
            var tasks = new List<Task>();
            var lprStarted = false;
            // All LPR configs share the one LPR port, so only the first starts a listener, and it
            // gets a null config, which HandlePrintJob reads as LPR. Example: configs [Lpr, Raw on
            // 9100, Lpr] give two listeners, one on the LPR port and one on 9100.
            for (var i = 0; i < IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.Count; i++)
            {
                // The for-loop variable is shared across iterations, so each lambda needs its own
                // copy.
                var index = i;
                var tcpPrinterConfig = IoC.ConfigurationProvider.Instance.TcpPrinterConfigs[index];
                if (tcpPrinterConfig is LprTcpPrinterConfig)
                {
                    if (!lprStarted)
                    {
                        lprStarted = true;
                        tasks.Add(Task.Run(() => WaitForAndHandleRequest(null, TcpPrinterProtocol.Lpr, index, ct)));
                    }
                    continue;
                }

                tasks.Add(Task.Run(() => WaitForAndHandleRequest(tcpPrinterConfig, TcpPrinterProtocol.Raw, index, ct)));
            }

            // The tasks are not awaited. The list only shows whether any listener was requested,
            // and with none the service stops itself.
            if (tasks.Count == 0)
            {
                Debug.WriteLine("Not listening on any port. Stopping");
                Stop();
            }
        }

        private void WaitForAndHandleRequest(TcpPrinterConfigBase tcpPrinterConfig, TcpPrinterProtocol protocol, int index, CancellationToken ct)
        {
            int port;

            var rawTcpPrinterConfig = tcpPrinterConfig as RawTcpPrinterConfig;
            // A raw config listens on its IncomingPort. A null config (LPR) listens on the fixed
            // LPR port.
            port = rawTcpPrinterConfig != null ? rawTcpPrinterConfig.IncomingPort : TcpPrinterProtocolUtils.LPR_PORT;

            TcpListener listener;

            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                // Stopping the listener on cancellation unblocks AcceptTcpClient with an
                // exception. The catch below logs it, and the next pass sees the token and
                // returns.
                ct.Register(listener.Stop);

                Debug.WriteLine($"Listening to tcp port {port}; Protocol: {protocol}; Config at: {index}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error trying to listen on port {port}:");
                Debug.WriteLine(ex);
                // A failure to bind ends only this listener, and the other ports keep running.
                return;
            }

            while (true)
            {
                try
                {
                    if (ct.IsCancellationRequested)
                    {
                        listener.Stop();
                        return;
                    }

                    var incoming = listener.AcceptTcpClient();
                    // Set before any data is read from the client.
                    incoming.ReceiveBufferSize = int.MaxValue;
                    Debug.WriteLine($"Client accepted. Local: {incoming.Client.LocalEndPoint} Remote: {incoming.Client.RemoteEndPoint}");
                    // Recreated in case the folder was removed after startup.
                    Directory.CreateDirectory(OutputDirectory);
                    // Not awaited, so the loop returns to accepting at once and jobs run
                    // concurrently.
                    Task.Run(() => HandlePrintJob(incoming, tcpPrinterConfig)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// A null config selects LPR and anything else selects raw. The finally block disposes the
        /// client on success and on failure.
        /// </summary>
        private static async Task HandlePrintJob(TcpClient incoming, TcpPrinterConfigBase config)
        {
            try
            {
                if (config == null)
                    await LprHandler.HandleLpr(incoming);
                else
                    await HandleRaw(incoming, config);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            finally
            {
                incoming.Dispose();
            }
        }

        private static async Task HandleRaw(TcpClient incoming, TcpPrinterConfigBase config)
        {
            using (var printStream = new RawPrintStream(incoming, config))
            {
                var fileName = GetRandomFileName();
                // Raw jobs carry no LPR job, so the interface token comes from the raw config.
                await SaveAndUpload(fileName, printStream, null, config);
            }
        }

        /// <summary>
        /// Returns null when there is no config or passthrough is off, so callers must handle null.
        /// If the connect fails, the client is disposed and the exception is rethrown. The receive
        /// timeout is ten minutes, which is 600000 ms.
        /// </summary>
        public static TcpClient ConnectToOutgoing(TcpPrinterConfigBase config)
        {
            if (config == null)
                return null;

            if (!config.PassthroughModeEnabled)
            {
                Debug.WriteLine("Passthrough mode disabled");
                return null;
            }

            var ipEndPoint = new IPEndPoint(GetIPAddress(config.PassthroughIPAddress), config.PassthroughPort);
            var client = new TcpClient(ipEndPoint.AddressFamily);
            client.ReceiveTimeout = (int) TimeSpan.FromMinutes(10).TotalMilliseconds;
            try
            {
                client.Connect(ipEndPoint);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return client;
        }

        private static IPAddress GetIPAddress(string passthroughIPAddress)
        {
            // Accepts a hostname or an address literal and takes the first address the resolver
            // returns.
            var hostAddresses = Dns.GetHostAddresses(passthroughIPAddress);

            if (hostAddresses.Length == 0)
                throw new InvalidOperationException("No addresses found for IP Address or hostname:  " + passthroughIPAddress);

            return hostAddresses[0];
        }

        public static async Task SaveAndUpload(string fileName, Stream dataStream, LprPrintJob job, TcpPrinterConfigBase config)
        {
            var filePath = MiscUtils.GetFileNameWithCounter(Path.Combine(OutputDirectory, MiscUtils.ReplaceInvalidFileNameChars(fileName) + ".prt"));

            // The path is registered before the file exists, so the retry loop, which scans
            // OutputDirectory, can't pick up a file still being written.
            lock (_currentlyHandledFiles)
            {
                _currentlyHandledFiles.Add(filePath);
                Debug.WriteLine("Added file to currently handled: " + filePath);
            }

            using (var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                Debug.WriteLine("Writing to file: " + filePath);
                await dataStream.CopyToAsync(fileStream);
                Debug.WriteLine($"Saved file in: {filePath}; Size: {fileStream.Length}");
            }

            // Whether UploadFile returns false or throws, the job file stays in OutputDirectory
            // and a marker is written, so the retry loop takes it up later.
            try
            {
                if (!await UploadFile(filePath, job, config))
                    AddFileToFailedUploads(filePath, job, config);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                AddFileToFailedUploads(filePath, job, config);
            }
            finally
            {
                // Unregistering in finally makes the file eligible for retry whatever the outcome.
                lock (_currentlyHandledFiles)
                {
                    _currentlyHandledFiles.Remove(filePath);
                    Debug.WriteLine("Removed file from currently handled: " + filePath);
                }
            }
        }

        private static async Task<bool> UploadFile(string filePath, LprPrintJob lprPrintJob, TcpPrinterConfigBase config)
        {
            var interfaceToken = GetInterfaceToken(lprPrintJob, config);
            return await UploadFile(filePath, interfaceToken);
        }

        /// <summary>
        /// The token is checked first, and an invalid token fails without uploading. Success means
        /// the returned URI contains "/done", optionally followed by a query, as in ".../done?x=1".
        /// Only then is the local file deleted. isReupload changes only the log text.
        /// </summary>
        internal static async Task<bool> UploadFile(string filePath, string interfaceToken, bool isReupload = false)
        {
            var uploadText = isReupload ? "Reupload" : "Upload";

            if (!await UploadService.CheckAuth(interfaceToken))
            {
                Debug.WriteLine("Interface-Token is invalid.");
                return false;
            }

            var uri = UploadService.GetOdooUri(interfaceToken, "upload");
            Debug.WriteLine($"{uploadText}ing. FilePath: {filePath}");

            var resultUri = await UploadService.UploadFile(filePath, uri);

            if (Regex.IsMatch(resultUri.ToString(), @".*/done(\?.*)?"))
            {
                File.Delete(filePath);
                Debug.WriteLine($"{uploadText} done: {filePath}");
                return true;
            }

            Debug.WriteLine($"Error {uploadText}ing: {filePath}, {resultUri}");
            return false;
        }

        /// <summary>
        /// A raw config carries its own token. Otherwise the first LPR config whose QueueName
        /// equals the job's queue supplies it, and the method throws when none matches.
        /// </summary>
        private static string GetInterfaceToken(LprPrintJob printJob, TcpPrinterConfigBase config)
        {
            if (config is RawTcpPrinterConfig rawTcpPrinterConfig)
                return rawTcpPrinterConfig.InterfaceToken;

            foreach (var tcpPrinterConfig in IoC.ConfigurationProvider.Instance.TcpPrinterConfigs)
            {
                if (tcpPrinterConfig is LprTcpPrinterConfig lprConfig && lprConfig.QueueName == printJob.QueueName)
                    return lprConfig.InterfaceToken;
            }

            throw new InvalidOperationException($"There is no queue with name \"{printJob.QueueName}\".");
        }

        /// <summary>
        /// Each pass lists every file in OutputDirectory and skips files still registered or
        /// without a marker. Every other file is uploaded with the token from its marker, and the
        /// marker is deleted on success, after UploadFile has already deleted the job. Errors are
        /// logged and the loop continues. The 300000 ms delay is five minutes, and cancelling
        /// during the delay throws, which ends the task.
        /// </summary>
        private static async Task RetryFailedUploads(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var files = Directory.GetFiles(OutputDirectory);
                    foreach (var file in files)
                    {
                        var fileName = Path.GetFileName(file);
                        var failedUploadFileName = Path.Combine(FailedUploadsDirectoryPath, fileName);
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

                        var result = await UploadFile(file, interfaceToken, true);
                        if (result)
                            File.Delete(failedUploadFileName);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error trying to reupload failed uploads: {ex}");
                }

                await Task.Delay(300_000, ct);
            }
        }

        private static void AddFileToFailedUploads(string filePath, LprPrintJob lprPrintJob, TcpPrinterConfigBase config)
        {
            string fileName = Path.GetFileName(filePath);
            string filePathInFailedUploads = Path.Combine(FailedUploadsDirectoryPath, fileName);
            // Created on each call, because the folder is not created at startup.
            Directory.CreateDirectory(FailedUploadsDirectoryPath);

            string interfaceToken = GetInterfaceToken(lprPrintJob, config);
            File.WriteAllText(filePathInFailedUploads, interfaceToken);
            Debug.WriteLine($"Added file to failed uploads: {filePathInFailedUploads}");
        }

        public static string GetRandomFileName()
        {
            // Uses local time in the invariant culture. The GUID keeps jobs from the same second
            // apart.
            return $"{DateTime.Now.ToString("yyyy-MM-dd.HH.mm.ss.", CultureInfo.InvariantCulture)}{Guid.NewGuid()}";
        }

        /// <summary>
        /// The first argument is parsed as a protocol name, ignoring case. Any default config for
        /// it is added to the shared list each time OnStart gets arguments, while OnContinue passes
        /// none.
        /// </summary>
        private static void OverrideConfiguration(string[] args)
        {
            if (args.Length == 0)
                return;

            var protocolText = args[0];
            if (!Enum.TryParse<TcpPrinterProtocol>(protocolText, true, out var protocol))
            {
                Debug.WriteLine("Invalid protocol: " + protocolText);
                return;
            }
            var defaultConfig = TcpPrinterConfigBase.CreateDefaultFromProtocol(protocol);
            if (defaultConfig != null)
                IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.Add(defaultConfig);
        }

        protected override void OnStop()
        {
            // Stops every listener through its registered callback and ends the retry loop.
            _cts.Cancel();
            Debug.WriteLine("Stopped");
        }

        protected override void OnPause()
        {
            // Same effect as stopping, but the service process stays loaded so it can continue.
            _cts.Cancel();
            Debug.WriteLine("Paused");
        }

        protected override void OnContinue()
        {
            _cts = new CancellationTokenSource();
            // Empty arguments skip the override, so the config list is not extended again.
            OnStart(Array.Empty<string>());
            Debug.WriteLine("Continued");
        }

        /// <summary>
        /// Runs the startup in this process and then blocks forever, for use under a debugger.
        /// </summary>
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
            this.ServiceName = "TcpPrinterService";
        }

        #endregion
    }
}
