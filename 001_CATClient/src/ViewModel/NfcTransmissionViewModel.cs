/*
 * Downloads an image named by the second command-line argument, shows it, and hands it to an NFC
 * transmitter that waits on the selected card reader. The transmitter's outcome is posted back to
 * a result URL. The constructor starts the download on a background task and scans readers at
 * once. Reader selection only reaches the transmitter once it exists, so the download step re-runs
 * the selection after creating it. Transmitter events arrive off the UI thread and are marshalled
 * through the dispatcher before bound properties change. Cleanup deletes the temporary image copy
 * and cancels any waiting or transmission.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using PrinoVan.Enums;
using PrinoVan.Service.Nfc;
using PrinoVan.Utils;
using ReactiveUI;
using IoC = PrinoVan.IoCHelper.IoC;

namespace PrinoVan.ViewModel
{
    public class NfcTransmissionViewModel : ReactiveObject
    {
        /// <summary>
        /// Null until the image download finishes, so every use before then goes through a null
        /// check.
        /// </summary>
        private NfcTransmitter? _transmitter;
        private readonly string _resultUrl;
        private readonly HttpClient _client;
        /// <summary>
        /// The raw downloaded bytes, kept so DidImageChange can compare a later image byte for
        /// byte.
        /// </summary>
        private byte[] _originalImageByteArray;
        /// <summary>
        /// Path of the temporary image copy; it stays null until OpenImageFile first creates the
        /// file.
        /// </summary>
        private string? _imagePath;

        private Bitmap m_bitmap;
        public Bitmap Bitmap { get => m_bitmap; set => this.RaiseAndSetIfChanged(ref m_bitmap, value); }

        private int m_progress;
        public int Progress { get => m_progress; set => this.RaiseAndSetIfChanged(ref m_progress, value); }

        private string m_status;
        public string Status { get => m_status; set => this.RaiseAndSetIfChanged(ref m_status, value); }

        private string[] m_readers;
        public string[] Readers { get => m_readers; set => this.RaiseAndSetIfChanged(ref m_readers, value); }

        private string? m_selectedReader;
        public string? SelectedReader
        {
            get => m_selectedReader;
            set
            {
                // Re-selecting the same reader does nothing only while monitoring is running; if
                // monitoring has stopped, the same value passes through and restarts the wait.
                if (m_selectedReader == value && NfcConnector.IsMonitoring())
                    return;
                
                this.RaiseAndSetIfChanged(ref m_selectedReader, value);
                // Stops any wait on the previous reader before a new one starts, so two waits
                // never run at once.
                NfcConnector.CancelWait();

                if (SelectedReader != null)
                {
                    // Saved so that TryToSetSelectedReader can choose this reader again on a later
                    // run when several readers are present.
                    IoC.ConfigurationProvider.Instance.LastUsedNfcReaderName = SelectedReader;
                    IoC.ConfigurationProvider.Save();
                    
                    _transmitter?.WaitForEPaperAndTransmit(SelectedReader);
                }
            }
        }

        /// <summary>
        /// Null keeps the text hidden until transmission progress has started; the property is
        /// re-raised on every status change.
        /// </summary>
        public string? SecondsRemainingText => _transmitter?.Progress is {HasStarted: true}
            ? $"Seconds remaining: {_transmitter.Progress.SecondsRemaining}"
            : null; 
        
        public ReactiveCommand<Unit, Unit> RefreshReaders { get; set; }
        public ReactiveCommand<Unit, Unit> Retransmit { get; set; }
        
        /// <summary>
        /// Replaces the placeholder with the UID of the connected e-Paper. It needs a non-null
        /// transmitter and is only reached from status events.
        /// </summary>
        private string ResultUrlWithUid => _resultUrl.Replace("###DEVICE_UID###", _transmitter.EPaperUid);

        public NfcTransmissionViewModel()
        {
            _client = new HttpClient();
        
            GetUrls(out string imageUrl, out string resultUrl);
            _resultUrl = resultUrl;

            
            // GetUrls runs synchronously and can throw from the constructor. Download failures are
            // handled by the fault-only continuation, which shows the base exception's message in
            // Status on the UI thread.
            Task.Run(() => DownloadImageAndTransmit(imageUrl)).ContinueWith(t =>
                Application.Current.Dispatcher.Invoke(() => Status = "Image download failed: " + t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);

            RefreshReaders = ReactiveCommand.Create(RefreshReadersImpl);
            // Runs synchronously, so Readers is never null by the time the download calls
            // TryToSetSelectedReader.
            RefreshReadersImpl();

            Retransmit = ReactiveCommand.Create(() => _transmitter?.ResetAlreadyTransmittedEPapers());
        }

        private void RefreshReadersImpl()
        {
            Readers = NfcConnector.GetAvailableReaders();
            TryToSetSelectedReader();
        }
        
        private async Task DownloadImageAndTransmit(string imageUrl)
        {
            // The first HTTP request waits until the application's proxy setup has finished.
            await App.SetupProxyTask;
            
            using Stream imageStream = await _client.GetStreamAsync(imageUrl);
            // The stream is buffered in memory so the bytes can be kept for DidImageChange and the
            // Bitmap can read from a seekable stream.
            var imageMemStream = new MemoryStream();
            imageStream.CopyTo(imageMemStream);
            _originalImageByteArray = new byte[imageMemStream.Length];
            imageMemStream.Position = 0;
            imageMemStream.Read(_originalImageByteArray, 0, _originalImageByteArray.Length);
            // Rewinds after the byte copy; without this, Bitmap would start reading at the end of
            // the stream.
            imageMemStream.Position = 0;

            Bitmap bitmap = new Bitmap(imageMemStream);
            Application.Current.Dispatcher.Invoke(() => Bitmap = bitmap);

            // Subscriptions are attached right after creation and before any reader is selected,
            // so no early status event is missed.
            _transmitter = new NfcTransmitter(bitmap);
            SubscribeToTransmitterEvents();

            // Passes the reader chosen during the constructor's scan on to the transmitter that
            // now exists.
            TryToSetSelectedReader();
        }
        
        private static void GetUrls(out string imageUrl, out string resultUrl)
        {
            string[] args = App.LastCommandlineArgs;
            
            // At least two arguments are required; UrlUtils splits the second one into the image
            // URL and the result URL.
            if (args.Length < 2)
                throw new InvalidOperationException("No URL found in args");

            string oldUrl = args[1];
            UrlUtils.GetNfcUrls(oldUrl, out imageUrl, out resultUrl);
        }

        private void SubscribeToTransmitterEvents()
        {
            _transmitter!.EPaperConnected += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() => Status = "e-Paper connected. UID: " + e.EPaperUid);
            };

            _transmitter.Progress.StatusChanged += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = e.Status;
                    Progress = _transmitter.Progress.ProgressPercent;
                    this.RaisePropertyChanged(nameof(SecondsRemainingText));
                });

                // Failure and completion are reported on the thread pool without being awaited, so
                // a slow or failing API call never blocks the dispatcher callback.
                if (e.StatusType == StatusType.Failure)
                    Task.Run(() => SendError(e.DebugInfo!)).ConfigureAwait(false);

                if (e.StatusType == StatusType.Completed)
                    Task.Run(SendSuccess).ConfigureAwait(false);
            };
        }

        /// <summary>
        /// With exactly one reader, that reader is chosen. Otherwise the last-used name is matched
        /// by exact string. For example, readers ["A","B"] with last-used "B" give index 1 and
        /// select "B". With no match, the selection is left unchanged.
        /// </summary>
        private void TryToSetSelectedReader()
        {
            if (Readers.Length == 1)
                SelectedReader = Readers[0];
            else if (IoC.ConfigurationProvider.Instance.LastUsedNfcReaderName != null)
            {
                var indexOfLastUsedNfcReader =
                    Array.IndexOf(Readers, IoC.ConfigurationProvider.Instance.LastUsedNfcReaderName);

                if (indexOfLastUsedNfcReader >= 0)
                    SelectedReader = Readers[indexOfLastUsedNfcReader];
            }
        }
        
        
        private async Task SendError(string result)
        {
            var keyValuePairs = new KeyValuePair<string, string>[]
            {
                new("error_message", result)
            };

            using FormUrlEncodedContent content = new FormUrlEncodedContent(keyValuePairs);

            await SendAndLog(content, "error");
        }

        private Task SendSuccess()
        {
            // The success report is a POST with no body; only the URL, with the UID filled in,
            // carries information.
            return SendAndLog(null, "success");
        }

        private async Task SendAndLog(HttpContent? content, string messageType)
        {
            // The status code is only written to debug output and is not checked, so a rejected
            // report is not surfaced in the UI.
            HttpResponseMessage response = await _client.PostAsync(ResultUrlWithUid, content);
            string responseContentString = await response.Content.ReadAsStringAsync();

            System.Diagnostics.Debug.WriteLine(
                $"Sent {messageType} message to API. StatusCode: {response.StatusCode} ({response.ReasonPhrase}). Response: {responseContentString}");
        }

        private void CreateImageFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _imagePath = path + ".bmp";
            Bitmap.Save(_imagePath);
        }

        public void OpenImageFile()
        {
            // File.Exists returns false for a null path, so the first call creates the file and
            // later calls reuse it.
            if (!File.Exists(_imagePath))
                CreateImageFile();
                
            ProcessStartInfo processStartInfo = new ProcessStartInfo("explorer.exe", _imagePath
                ) { UseShellExecute = false };
                
            Process.Start(processStartInfo)?.Dispose();
        }
        
        private void DeleteImageFile()
        {
            if (_imagePath != null)
                File.Delete(_imagePath);
        }

        public void Cleanup()
        {
            DeleteImageFile();
            NfcConnector.CancelWait();
            _transmitter?.Cancel();
        }

        /// <summary>
        /// Returns true when no original image exists yet. Otherwise it downloads the image for the
        /// new URL synchronously, blocking the caller, and compares bytes, so a re-encoded but
        /// visually identical image still counts as changed.
        /// </summary>
        public bool DidImageChange(string newUrl)
        {
            if (_originalImageByteArray == null)
                return true;

            // Only the image URL is needed here; the result URL is discarded.
            UrlUtils.GetNfcUrls(newUrl, out string newImageUrl, out string _);
            
            using var imageStream = _client.GetStreamAsync(newImageUrl).GetAwaiter().GetResult();
            var imageMemStream = new MemoryStream();
            imageStream.CopyTo(imageMemStream);
            byte[] imageByteArray = new byte[imageMemStream.Length];
            imageMemStream.Position = 0;
            imageMemStream.Read(imageByteArray, 0, imageByteArray.Length);

            return !_originalImageByteArray.SequenceEqual(imageByteArray);
        }
    }
}
