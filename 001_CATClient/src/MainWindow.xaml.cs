/*
 * Hosts an embedded CefSharp browser in a ReactiveUI window and wires it to MainWindowViewModel.
 * The constructor initialises Cef once per process. On activation it binds loading progress,
 * printer-choice mode and topmost state to controls, and hands the view model callbacks for
 * navigating the browser and closing the window. Browser events are passed to the view model
 * through the Dispatcher. The window shows either the printer-choice tab or the upload tab, and
 * leaving printer-choice mode starts navigation. If the settings button replaced an open settings
 * window, a fresh settings window is shown modally after this window closes.
 */
using CefSharp;
using CefSharp.Wpf;
using PrinoVan.Properties;
using PrinoVan.Service;
using ReactiveUI;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.IO;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrinoVan.ViewModel;
using PrinoVan.CefSharpHandlers;

namespace PrinoVan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
    {
        /// <summary>
        /// Set when the settings button closes an already open SettingsWindow; OnClosed reads it to
        /// reopen settings as the new main window.
        /// </summary>
        private bool _hasClosedSettingsWindow;

        public MainWindow()
        {
            // see https://cefsharp.github.io/ for packaging into wpf
            var settings = new CefSettings();
            settings.CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CefSharp\Cache");
            settings.WindowlessRenderingEnabled = true;
            settings.CefCommandLineArgs.Add("enable-media-stream");
            settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream");
            settings.CefCommandLineArgs.Add("enable-usermedia-screen-capturing");
            // Cef.Initialize may run only once per process, so a later MainWindow reuses the
            // existing initialisation and its own settings object goes unused.
            if (!Cef.IsInitialized)
            {
                Cef.Initialize(settings);
            }
            InitializeComponent();

            ViewModel = new MainWindowViewModel();
            this.WhenActivated(disposables =>
            {
                App.CloseLauncher();
                this.Title = this.Title + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                ViewModel.AddPrinterButtons(AddPrinterButton);
                
                this.ViewModel.WhenAny(vm => vm.IsLoading, vm => vm.LoadingProgress,
                    (ila, lp) => (IsLoading: ila.Value, LoadingProgress: lp.Value))
                    .Subscribe(v =>
                    {
                        // When not loading, the bar is reset to empty. When loading with a known
                        // progress, that value is shown. When loading with null progress, the bar
                        // switches to the indeterminate animation.
                        if (!v.IsLoading)
                        {
                            this.progressBar.IsIndeterminate = false;
                            this.progressBar.Value = 0;
                        }
                        else
                        {
                            if (v.LoadingProgress != null)
                            {
                                this.progressBar.IsIndeterminate = false;
                                this.progressBar.Value = v.LoadingProgress.Value;
                            }
                            else
                            {
                                this.progressBar.IsIndeterminate = true;
                            }
                        }
                    })
                    .DisposeWith(disposables);

                this.Events().KeyUp.Subscribe(
                    e => this.ViewModel.KeyUp(e, webBrowser))
                    .DisposeWith(disposables);

                this.OneWayBind(this.ViewModel, vm => vm.IsChoosingPrinter, v => v.choosePrinterTabItem.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                
                this.OneWayBind(this.ViewModel, vm => vm.IsChoosingPrinter, v => v.uploadTabItem.Visibility,
                        x => x ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                
                this.OneWayBind(this.ViewModel, vm => vm.IsChoosingPrinter, v => v.tabControl.SelectedIndex, 
                        x => x ? 0 : 1)
                    .DisposeWith(disposables);

                this.Bind(this.ViewModel, vm => vm.Topmost, v => v.Topmost)
                    .DisposeWith(disposables);
                // The initial value is skipped, so this fires only on changes; switching out of
                // printer-choice mode starts navigation.
                this.ObservableForProperty(v => v.ViewModel.IsChoosingPrinter, false, true)
                    .Subscribe(x =>
                    {
                        if (!x.Value)
                        {
                            this.ViewModel.StartNavigation();
                        }
                    }).DisposeWith(disposables);
                this.Bind(this.ViewModel, vm => vm.OpenPrinterSettingsCommand, v => v.printerSettingsButton.Command)
                    .DisposeWith(disposables);
                
                // Any open settings window is closed and flagged first, then a new one is shown
                // modally with Topmost turned off. After the dialog returns, Topmost is restored,
                // printer settings are re-evaluated and navigation restarts.
                settingsButton.Command = ReactiveCommand.Create(() =>
                {
                    // Close the currently opened settings window if it exists.
                    var w = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                    if (w != null)
                    {
                        w.Close();
                        _hasClosedSettingsWindow = true;
                    }
                    ViewModel.Topmost = false;
                    new SettingsWindow().ShowDialog();
                    ViewModel.Topmost = true;
                    ViewModel.ReevaluateCurrentPrinterSettings();
                    ViewModel.StartNavigation();
                });

                webBrowser.LifeSpanHandler = new LifeSpanHandler();
                webBrowser.LoadingStateChanged += (sender, args) =>
                {
                    // LoadingStateChanged is raised on a CEF thread, so the view model is updated
                    // through the Dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        ViewModel.WebBrowserNavigating(args.IsLoading);
                    });
                };

                // The view model navigates by invoking this action; Address is set on the UI
                // thread through Dispatcher.Invoke.
                ViewModel.NavigateAction = (Uri uri) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        System.Diagnostics.Debug.WriteLine($"Navigating to {uri}");
                        webBrowser.Address = uri.ToString();
                    });
                };

                webBrowser.FrameLoadEnd += (sender, args) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ViewModel.WebBrowserLoaded(webBrowser.Address);
                    });
                };
                // Restores the application's pre-printing shutdown mode before this window closes.
                ViewModel.CloseWindowAction = (success) =>
                {
                    ((App)Application.Current).RestoreShutdownModeToBeforePrinting();
                    this.Close();
                };
                // Initial navigation starts one second after activation and runs on the UI thread
                // via the Dispatcher.
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    this.Dispatcher.Invoke(() =>
                    {
                        ViewModel.StartNavigation();
                    });
                });
            });
        }
        
        /// <summary>
        /// Passed to the view model's AddPrinterButtons; each button sends its printer name as the
        /// parameter of ChoosePrinterCommand.
        /// </summary>
        private void AddPrinterButton(string printerName)
        {
            var button = new System.Windows.Controls.Button
            { 
                Content = printerName,
                Height = 20,
                Width = 500, 
                Margin = new Thickness(10, 10, 10, 0),
                ToolTip = printerName,
                Command = ViewModel.ChoosePrinterCommand,
                CommandParameter = printerName
            };
            choosePrinterWrapPanel.Children.Add(button);
        }
        /// <summary>
        /// The view model is notified after base handling, and this window is cleared as main
        /// window. If the settings button had closed a settings window, a new one becomes the main
        /// window and is shown modally.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ViewModel.OnClosed();
            if (Application.Current.MainWindow == this)
            {
                Application.Current.MainWindow = null;
            }

            if (_hasClosedSettingsWindow)
            {
                Application.Current.MainWindow = new SettingsWindow();
                Application.Current.MainWindow.ShowDialog();
            }
        }
    }
}
