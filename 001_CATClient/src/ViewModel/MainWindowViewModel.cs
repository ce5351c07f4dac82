using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CefSharp.Wpf;
using PrinoVan.Model;
using PrinoVan.Service;
using PrinoVan.Service.BackgroundTasks;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.View;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    /// <summary>
    /// Print window: the user chooses a printer (a <see cref="PrinterSetting"/>), the embedded browser opens the server's
    /// page for the printer's interface token, the document is uploaded when the server's upload page is reached, and the
    /// window closes when the server answers done or close.
    /// </summary>
    public class MainWindowViewModel : ReactiveObject
    {
        // Steps of a print job, shown as loading progress: start page, upload, server's answer (done closes the window)
        private const int PRINT_STEP_START_PAGE = 1;
        private const int PRINT_STEP_UPLOAD = 2;
        private const int PRINT_STEP_SERVER_ANSWER = 3;
        /// <summary>
        /// The count is 4 while the last step is 3, so progress reads 25, 50 and 75 percent and
        /// never reaches 100.
        /// </summary>
        private const int PRINT_STEP_COUNT = 4;

        /// <summary>
        /// Names that already have a button. Each name gets its button once, and a removed printer
        /// keeps its button.
        /// </summary>
        private readonly HashSet<string> _printerButtonNames = new HashSet<string>();
        private Action<string> _addPrinterButton;

        private bool _isUploading;
        private bool _isClosing;
        private string _uploadedFromAddress;
        private string _uploadedWithInterfaceToken;
        private Uri _uploadResultUri;

        // The document of this print window, taken when it opens: App sets them anew for the next print window
        private readonly string _printingFilePath = App.PrintingFilePath;
        private readonly string _printingSourceUrl = App.PrintingSourceUrl;
        private readonly string _printingReferrerUrl = App.PrintingReferrerUrl;

        private PrinterSetting m_currentPrinterSetting;
        public PrinterSetting CurrentPrinterSetting { get => m_currentPrinterSetting; private set => this.RaiseAndSetIfChanged(ref m_currentPrinterSetting, value); }

        private bool m_isChoosingPrinter;
        public bool IsChoosingPrinter { get => m_isChoosingPrinter; set => this.RaiseAndSetIfChanged(ref m_isChoosingPrinter, value); }

        private bool m_isLoading;
        public bool IsLoading { get => m_isLoading; set => this.RaiseAndSetIfChanged(ref m_isLoading, value); }

        private double? m_loadingProgress;
        public double? LoadingProgress { get => m_loadingProgress; set => this.RaiseAndSetIfChanged(ref m_loadingProgress, value); }

        private bool m_topmost = true;
        public bool Topmost { get => m_topmost; set => this.RaiseAndSetIfChanged(ref m_topmost, value); }

        public ReactiveCommand<string, Unit> ChoosePrinterCommand { get; }
        public ICommand OpenPrinterSettingsCommand { get; }

        public Action<Uri> NavigateAction { get; set; }
        public Action<bool> CloseWindowAction { get; set; }

        public MainWindowViewModel()
        {
            // Printer given on the command line or by the registered file type; otherwise the user chooses one
            CurrentPrinterSetting = App.CurrentPrinterSetting;
            IsChoosingPrinter = CurrentPrinterSetting is null;

            ChoosePrinterCommand = ReactiveCommand.Create<string>(printerName =>
            {
                // Looked up by name because a button carries only the name. A printer removed
                // after its button was added is ignored.
                var printerSetting = Setting<PrinterSetting>.Instances.Items.FirstOrDefault(x => x.Name == printerName);
                if (printerSetting is null)
                {
                    Debug.WriteLine($"Printer \"{printerName}\" no longer exists");
                    return;
                }
                Debug.WriteLine($"Printer chosen: \"{printerName}\"");
                CurrentPrinterSetting = printerSetting;
                IsChoosingPrinter = false;
            });

            OpenPrinterSettingsCommand = ReactiveCommand.Create(() =>
                {
                    // The settings may have changed since the printer was chosen. If the current
                    // printer was removed, nothing opens.
                    ReevaluateCurrentPrinterSettings();
                    if (CurrentPrinterSetting is null)
                    {
                        return;
                    }
                    // Turned off while the modal edit window is open so that it can show above
                    // this one.
                    Topmost = false;
                    bool? result = new PrinterSettingEditWindow().ShowDialog(CurrentPrinterSetting, Setting<PrinterSetting>.Instances);
                    Topmost = true;
                    if (result == true)
                    {
                        Setting<PrinterSetting>.Save();
                        // The page is loaded again for the saved setting, whose interface token
                        // may have changed.
                        StartNavigation();
                    }
                },
                this.WhenAnyValue(x => x.CurrentPrinterSetting, x => x.IsChoosingPrinter, (p, c) => p is not null && !c));
        }

        /// <summary>
        /// The callback is kept so that ReevaluateCurrentPrinterSettings can later add buttons for
        /// new printers.
        /// </summary>
        public void AddPrinterButtons(Action<string> addPrinterButton)
        {
            _addPrinterButton = addPrinterButton;
            AddMissingPrinterButtons();
        }

        private void AddMissingPrinterButtons()
        {
            if (_addPrinterButton is null)
            {
                return;
            }
            foreach (var printerSetting in Setting<PrinterSetting>.Instances.Items)
            {
                if (_printerButtonNames.Add(printerSetting.Name))
                {
                    _addPrinterButton(printerSetting.Name);
                }
            }
        }

        /// <summary>
        /// After the settings were edited: takes over the saved version of the current printer setting, or lets the user
        /// choose again if it was removed
        /// </summary>
        public void ReevaluateCurrentPrinterSettings()
        {
            AddMissingPrinterButtons();
            if (CurrentPrinterSetting is null)
            {
                return;
            }

            // Matched by Id, so a renamed printer is still found. If it is not found,
            // CurrentPrinterSetting becomes null.
            var printerSetting = Setting<PrinterSetting>.Instances.Items.FirstOrDefault(x => x.Id == CurrentPrinterSetting.Id);
            if (printerSetting is null)
            {
                Debug.WriteLine($"Printer \"{CurrentPrinterSetting.Name}\" was removed, choosing again");
                IsChoosingPrinter = true;
            }
            CurrentPrinterSetting = printerSetting;
        }

        public void StartNavigation()
        {
            // Does nothing until a printer is chosen and the view has set NavigateAction.
            if (IsChoosingPrinter || CurrentPrinterSetting is null || NavigateAction is null)
            {
                return;
            }

            string interfaceToken = CurrentPrinterSetting.InterfaceToken;
            if (_uploadResultUri != null && _uploadedWithInterfaceToken == interfaceToken)
            {
                // Already uploaded for this interface token: show the server's answer again instead of uploading twice
                SetPrintStep(PRINT_STEP_SERVER_ANSWER);
                NavigateAction(_uploadResultUri);
                return;
            }

            Debug.WriteLine($"Printing \"{_printingFilePath}\" with printer \"{CurrentPrinterSetting.Name}\"");
            // This is a new upload, so the upload page may be uploaded from again.
            _uploadedFromAddress = null;
            _uploadResultUri = null;
            SetPrintStep(PRINT_STEP_START_PAGE);
            NavigateAction(UploadService.GetOdooUri(interfaceToken, UploadService.URL_POSTFIX_START));
        }

        public void WebBrowserNavigating(bool isLoading)
        {
            // The loading indicator stays on while an upload runs, even after the browser has
            // finished loading.
            IsLoading = isLoading || _isUploading;
        }

        public void WebBrowserLoaded(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            // The done and close pages are checked before the upload pattern, so an address that
            // matches more than one is handled as done or close.
            if (Regex.IsMatch(address, UploadService.URL_PATTERN_DONE))
            {
                Debug.WriteLine("Upload done: " + address);
                // Printing happens at most once. A done page that loads after closing has begun
                // does not print again.
                if (!_isClosing)
                {
                    PrintOnRelayPrinter();
                }
                CloseWindow(true);
            }
            else if (Regex.IsMatch(address, UploadService.URL_PATTERN_CLOSE))
            {
                Debug.WriteLine("Closed by server: " + address);
                CloseWindow(false);
            }
            else if (Regex.IsMatch(address, UploadService.URL_PATTERN_UPLOAD) && !_isUploading && address != _uploadedFromAddress)
            {
                // Not awaited. UploadFile handles its own errors.
                _ = UploadFile(address);
            }
        }

        private async Task UploadFile(string uploadAddress)
        {
            string filePath = _printingFilePath;
            // Taken before the await, so the result belongs to the printer the upload started
            // with.
            string interfaceToken = CurrentPrinterSetting?.InterfaceToken;
            _isUploading = true;
            // Set before the await, so a second load of the same address during the upload is
            // ignored.
            _uploadedFromAddress = uploadAddress;
            IsLoading = true;
            SetPrintStep(PRINT_STEP_UPLOAD);
            try
            {
                Debug.WriteLine($"Uploading \"{filePath}\" to {uploadAddress}");
                var resultUri = await UploadService.UploadFile(filePath, new Uri(uploadAddress), null, _printingSourceUrl, _printingReferrerUrl);
                if (resultUri is null)
                {
                    throw new Exception("The server gave no answer page");
                }
                _uploadResultUri = resultUri;
                _uploadedWithInterfaceToken = interfaceToken;
                SetPrintStep(PRINT_STEP_SERVER_ANSWER);
                NavigateAction?.Invoke(resultUri);
            }
            catch (Exception ex)
            {
                // Not uploaded: reloading the upload page (F5) tries again
                _uploadedFromAddress = null;
                Debug.WriteLine($"Error uploading: {filePath}: {ex}");
                MessageBox.Show(ex.Message, "Error uploading", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isUploading = false;
                IsLoading = false;
            }
        }

        private void SetPrintStep(int printStep)
        {
            // For example, step 2 of 4 gives 100.0 * 2 / 4 = 50 percent.
            LoadingProgress = 100.0 * printStep / PRINT_STEP_COUNT;
        }

        /// <summary>
        /// Prints the uploaded document on the relay printer if the printer setting says so
        /// </summary>
        private void PrintOnRelayPrinter()
        {
            var printerSetting = CurrentPrinterSetting;
            string filePath = _printingFilePath;
            if (printerSetting is null || !printerSetting.PrintOnUpload || string.IsNullOrWhiteSpace(printerSetting.RelayPrinter) || filePath is null)
            {
                return;
            }
            // Runs on the thread pool, so the window closes without waiting for the print. The
            // setting and the path are used as captured here.
            Task.Run(() => BackgroundTaskHelper.ExecuteBackgroundTask(
                () => PrintService.PrepareAndPrintFile(filePath, printerSetting.RelayPrinter),
                nameof(PrintService.PrepareAndPrintFile)));
        }

        private void CloseWindow(bool success)
        {
            if (_isClosing)
            {
                return;
            }
            // Set before invoking, so a close that comes back here closes only once.
            _isClosing = true;
            CloseWindowAction?.Invoke(success);
        }

        public void KeyUp(KeyEventArgs e, ChromiumWebBrowser webBrowser)
        {
            // F5 reloads the server's page (an upload page already uploaded from is not uploaded to again)
            if (e.Key == Key.F5 && !string.IsNullOrEmpty(webBrowser.Address))
            {
                Debug.WriteLine("Reloading " + webBrowser.Address);
                webBrowser.Load(webBrowser.Address);
            }
        }

        /// <summary>
        /// The print job ends with the window: the next print chooses its printer and file anew
        /// </summary>
        public void OnClosed()
        {
            // After the window has closed, a later done page neither prints nor closes again.
            _isClosing = true;
            App.CurrentPrinterSetting = null;
            App.PrintingFilePath = null;
            App.PrintingSourceUrl = null;
            App.PrintingReferrerUrl = null;
        }
    }
}
