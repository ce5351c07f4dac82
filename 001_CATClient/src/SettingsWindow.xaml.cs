using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using PrinoVan.ViewModel;
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using PrinoVan.Model;

namespace PrinoVan
{
    public partial class SettingsWindow : ReactiveWindow<SettingsWindowViewModel>
    {
        /// <summary>
        /// Set only by the Closed event; TryClose reports it to tell a finished close from a
        /// cancelled one.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Shared by all instances; while true the settings item in the notify icon menu is
        /// disabled, so a second window cannot be opened from there.
        /// </summary>
        public static bool IsWindowVisible
        {
            get => s_isWindowVisible;
            set
            {
                s_isWindowVisible = value;
                ((App)Application.Current).SetNotifyIconSettingsMenuItemEnabled(!value);
            }
        }
        private static bool s_isWindowVisible;

        public SettingsWindow()
        {
            // Set before the window is built, so the menu item is already disabled while it loads.
            IsWindowVisible = true;
            InitializeComponent();

            // The view model gets TryClose, so it can close the window and learn whether the user
            // cancelled in the Closing prompt.
            ViewModel = new SettingsWindowViewModel(TryClose);
            DataContext = ViewModel;

            // Runs on each activation; every binding is added to disposables and released on
            // deactivation.
            this.WhenActivated(disposables =>
            {
                App.CloseLauncher();
                Title += " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // DialogResult may only be set while the window is shown via ShowDialog; otherwise
                // WPF throws InvalidOperationException.
                ViewModel.CloseWindowAction = result =>
                {
                    DialogResult = result;
                    Close();
                };

                this.Bind(ViewModel, vm => vm.SelectedServer,
                        v => v.serverCountryComboBox.SelectedItem)
                    .DisposeWith(disposables);
            
                this.OneWayBind(ViewModel, vm => vm.UploadSettingsViewModels,
                        v => v.uploadSettingsListView.ItemsSource)
                    .DisposeWith(disposables);
                    
                this.OneWayBind(ViewModel, vm => vm.CloseCommand,
                        v => v.closeButton.Command)
                    .DisposeWith(disposables);
                        
                this.OneWayBind(ViewModel, vm => vm.OpenUploadSettingsEditWindowCommand,
                        v => v.newConfigButton.Command)
                    .DisposeWith(disposables);
                        
                this.OneWayBind(ViewModel, vm => vm.DownloadSettingsViewModels,
                        v => v.downloadSettingsListView.ItemsSource)
                    .DisposeWith(disposables);
                        
                this.OneWayBind(ViewModel, vm => vm.OpenDownloadSettingsEditWindowCommand,
                        v => v.newDownloadConfigButton.Command)
                    .DisposeWith(disposables);
                    
                this.OneWayBind(ViewModel, vm => vm.SpoolListenerViewModels,
                        v => v.spoolListenersListView.ItemsSource)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.OpenSpoolListenerConfigEditWindowCommand,
                        v => v.newSpoolListenerButton)
                    .DisposeWith(disposables);

                // The TCP column takes the remaining width when shown and shrinks to its content
                // otherwise; visibility of its panel is bound separately below.
                this.OneWayBind(ViewModel, vm => vm.ShowTcpPrinterSettings,
                        v => v.tcpPrinterSettingsColumnDefinition.Width, x => x ? new GridLength(1, GridUnitType.Star) : GridLength.Auto)
                    .DisposeWith(disposables);
            
                this.OneWayBind(ViewModel, vm => vm.PrinterSettingsViewModels,
                        v => v.printerSettingsListView.ItemsSource)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.OpenPrinterSettingEditWindowCommand,
                        v => v.newPrinterButton)
                    .DisposeWith(disposables);

                // SelectedItem is typed object, so the value is cast back to string on the way to
                // the view model.
                this.Bind(ViewModel,
                    vm => vm.SelectedLogType,
                        v => v.logTypesComboBox.SelectedItem, x => x, x => (string) x).DisposeWith(disposables);
                // Both log buttons are enabled only while a log type is selected.
                this.OneWayBind(ViewModel,
                    vm => vm.SelectedLogType,
                        v => v.openLogsFolderButton.IsEnabled, x => x != null).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenLogsFolderCommand,
                        v => v.openLogsFolderButton)
                    .DisposeWith(disposables);
                    
                this.OneWayBind(ViewModel, vm => vm.SelectedLogType,
                        v => v.openLogsButton.IsEnabled, x => x != null)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenLogsCommand,
                        v => v.openLogsButton)
                    .DisposeWith(disposables);
            
                this.OneWayBind(ViewModel, vm => vm.ClawPdfInstallationErrorMessage,
                        v => v.clawPdfInstallationErrorButton.ToolTip)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanShowClawPdfInstallationError,
                        v => v.clawPdfInstallationErrorButton.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.CanAddMultiplePrinters,
                        v => v.newPrinterButton.IsEnabled)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.ShowClawPdfInstallationErrorMsgBox,
                        v => v.clawPdfInstallationErrorButton)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.ShowTcpPrinterSettings,
                        v => v.tcpPrinterConfigsDockPanel.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ConfigurationVersion,
                        v => v.configurationVersionLabel.Content)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowConfigurationVersion,
                        v => v.configurationVersionLabel.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.RemovedConfigTokenMessage,
                        v => v.removedConfigTokenMessage.ToolTip)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowRemovedConfigTokenMessage,
                        v => v.removedConfigTokenMessage.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                // Same pattern as the TCP column: star height when shown, Auto when hidden.
                this.OneWayBind(ViewModel, vm => vm.ShowSpoolListenerConfigs,
                        v => v.spoolListenerConfigsRowDefinition.Height, x => x ? new GridLength(1, GridUnitType.Star) : GridLength.Auto)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowSpoolListenerConfigs,
                        v => v.spoolListenerConfigsPanel.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.IsAutostartEnabled,
                        v => v.autostartCheckBox.IsChecked)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.HandlePrinterChangesOnSave,
                        v => v.handlePrinterChangesOnSaveCheckBox.IsChecked)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.EnableBrowserPdfExtension,
                        v => v.enableBrowserPdfExtensionCheckBox.IsChecked)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.EnableDebugMode,
                        v => v.enableDebugModeCheckBox.IsChecked)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ManageTaskSchedulerJobsCommand,
                        v => v.manageTaskSchedulerJobsButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenSystemConfigurationWindowCommand,
                        v => v.openSystemConfigurationWindowButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenCatClientManual,
                        v => v.openCatClientManual)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.OpenServerArchiveSettingEditWindowCommand,
                        v => v.newServerArchiveConfigButton)
                    .DisposeWith(disposables);
            
                this.OneWayBind(ViewModel, vm => vm.ServerArchiveSettingsViewModels,
                        v => v.serverArchiveSettingsListView.ItemsSource)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.OpenRawTcpPrinterConfigEditWindowCommand,
                        v => v.newTcpPrinterConfigButton)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.TcpPrinterConfigsViewModels, 
                        v => v.tcpPrinterConfigsListView.ItemsSource)
                    .DisposeWith(disposables);
            
                this.OneWayBind(ViewModel, vm => vm.IsUpdateAvailable,
                        v => v.restartToUpdateButton.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.RestartToUpdateText,
                        v => v.restartToUpdateButton.ToolTip)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RestartCATWithNewVersionCommand,
                        v => v.restartToUpdateButton)
                    .DisposeWith(disposables);
            });
        }

        /// <summary>
        /// No prompt while saving or when nothing changed. Yes saves and restarts services, No
        /// reloads the configurations to drop edits, Cancel keeps the window open and
        /// IsWindowVisible true.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (ViewModel.IsSaving || !ViewModel.DidSettingsChange())
            {
                IsWindowVisible = false;
            }
            else
            {
                var result = MessageBox.Show(this, "Do you want to save changes?", "Save changes",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    ViewModel.SaveAndRestartServices();
                    IsWindowVisible = false;
                }
                else if (result == MessageBoxResult.No)
                {
                    ViewModel.ReloadConfigurations();
                    IsWindowVisible = false;
                }
            }
        }
        
        private void WindowClosed(object sender, EventArgs e)
        {
            _closed = true;
        }

        /// <summary>
        /// A negative index leaves the selection unchanged; the selection is set before the window
        /// shows.
        /// </summary>
        public bool? ShowDialog(int selectedPrinterIndex)
        {
            if(selectedPrinterIndex >= 0)
            {
                printerSettingsListView.SelectedIndex = selectedPrinterIndex;
            }

            return base.ShowDialog();
        }

        /// <summary>
        /// The main window's Topmost is turned off so it cannot cover the modal settings window,
        /// and restored once the dialog returns; without a main window nothing changes.
        /// </summary>
        public static void ShowDialogAndSetMainWindowTopmost()
        {
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            var wasTopmost = true;
            if (mainWindow != null)
            {
                wasTopmost = mainWindow.Topmost;
                mainWindow.Topmost = false;
            }
            new SettingsWindow().ShowDialog();
            if (mainWindow != null) mainWindow.Topmost = wasTopmost;
        }

        /// <summary>
        /// Close raises Closing and Closed before returning, so false here means the Closing prompt
        /// was cancelled and the window is still open.
        /// </summary>
        public bool TryClose()
        {
            Close();

            return _closed;
        }
    }
}
