/*
 * Backs a settings window. It copies the stored setting lists and configuration values into
 * editable SourceLists and properties, and exposes them to the view as bound read-only collections
 * of item view models. Commands add, edit and delete entries through modal dialogs. Nothing
 * reaches the shared stores until CloseCommand runs SaveAndRestartServices, which applies the
 * configuration, replaces each shared Setting<T>.Instances list with the edited items, persists
 * them and restarts the upload and download background services. DidSettingsChange compares the
 * edited copies against the shared instances by reflection so callers can detect unsaved edits.
 * Some save steps launch the executing assembly again with elevation to reconfigure a service or
 * handle printer changes.
 */
using Newtonsoft.Json;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Helpers;

using PrinoVan.Enums;
using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Service;
using PrinoVan.Service.BackgroundTasks;
using PrinoVan.Service.DownloadServiceHelper;
using PrinoVan.Service.PrinterManager;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Utils;
using PrinoVan.View;

using SolbevanToolsLibrary;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;

using DynamicData;


namespace PrinoVan.ViewModel
{
    /// <summary>
    /// Holds all edited state for the window until a save copies it into the shared providers;
    /// property setters raise change notifications for the bindings.
    /// </summary>
    public class SettingsWindowViewModel : ReactiveValidationObject<SettingsWindowViewModel>
    {
        /// <summary>
        /// Callback from the owner that tries to close the window; RestartCATWithNewVersionCommand
        /// restarts only when it returns true.
        /// </summary>
        private readonly Func<bool> _close;
        /// <summary>
        /// Each collection is bound once in the constructor through DynamicData Bind and follows
        /// its matching SourceList on the main thread scheduler.
        /// </summary>
        private readonly ReadOnlyObservableCollection<UploadSettingViewModel> _uploadSettingsViewModels;
        private readonly ReadOnlyObservableCollection<DownloadSettingViewModel> _downloadSettingsViewModels;
        private readonly ReadOnlyObservableCollection<SpoolListenerViewModel> _spoolListenerViewModels;
        private readonly ReadOnlyObservableCollection<PrinterSettingViewModel> _printerSettingsViewModels;
        private readonly ReadOnlyObservableCollection<ServerArchiveSettingViewModel> _serverArchiveSettingsViewModels;
        private readonly ReadOnlyObservableCollection<TcpPrinterConfigViewModel> _tcpPrinterConfigsViewModels;

        /// <summary>
        /// Collects the six list subscriptions created in the constructor so they can be disposed
        /// together.
        /// </summary>
        private CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Editable copies filled with clones by ReloadSettings, so edits leave
        /// Setting&lt;T&gt;.Instances untouched until ApplySettings replaces its contents.
        /// </summary>
        public SourceList<UploadSetting> UploadSettings { get; } = new SourceList<UploadSetting>();
        public SourceList<DownloadSetting> DownloadSettings { get; } = new SourceList<DownloadSetting>();
        public SourceList<SpoolListenerConfig> SpoolListenerConfigs { get; } = new SourceList<SpoolListenerConfig>();
        public SourceList<PrinterSetting> PrinterSettings { get; } = new SourceList<PrinterSetting>();
        public SourceList<ServerArchiveSetting> ServerArchiveSettings { get; } = new SourceList<ServerArchiveSetting>();
        /// <summary>
        /// Unlike the other lists, this one holds the view models themselves, because
        /// ReloadSettings wraps each cloned config when loading and the bound collection shows
        /// these same objects.
        /// </summary>
        public SourceList<TcpPrinterConfigViewModel> TcpPrinterConfigs { get; } = new SourceList<TcpPrinterConfigViewModel>();
        /// <summary>
        /// The shared ServerInfo list serves as the choices for SelectedServer.
        /// </summary>
        public List<ServerInfo> ServerCountries => ServerInfo.ServerInfos;

        public ReadOnlyObservableCollection<UploadSettingViewModel> UploadSettingsViewModels => _uploadSettingsViewModels;
        public ReadOnlyObservableCollection<DownloadSettingViewModel> DownloadSettingsViewModels => _downloadSettingsViewModels;
        public ReadOnlyObservableCollection<SpoolListenerViewModel> SpoolListenerViewModels => _spoolListenerViewModels;
        public ReadOnlyObservableCollection<PrinterSettingViewModel> PrinterSettingsViewModels => _printerSettingsViewModels;
        public ReadOnlyObservableCollection<ServerArchiveSettingViewModel> ServerArchiveSettingsViewModels => _serverArchiveSettingsViewModels;
        public ReadOnlyObservableCollection<TcpPrinterConfigViewModel> TcpPrinterConfigsViewModels => _tcpPrinterConfigsViewModels;
        public ObservableCollection<string> LogTypes { get; } = new ObservableCollection<string>();

        private string _serverSchemeHost;
        public string ServerSchemeHost
        {
            get => _serverSchemeHost;
            set => this.RaiseAndSetIfChanged(ref _serverSchemeHost, value);
        }

        private ServerInfo _selectedServer;
        public ServerInfo SelectedServer
        {
            get => _selectedServer;
            // A null assignment is ignored. The previous server stays selected and
            // ServerSchemeHost keeps its value, which lets a host with no matching ServerInfo stay
            // in place.
            set
            {
                if (value != null)
                {
                    this.RaiseAndSetIfChanged(ref _selectedServer, value);
                    ServerSchemeHost = _selectedServer.ServerUrl.ToString().TrimEnd('/');
                }
            }
        }

        /// <summary>
        /// Set once in the constructor from whether the TCP printer service is installed.
        /// </summary>
        public bool ShowTcpPrinterSettings { get; }

        private string _selectedLogType;
        public string SelectedLogType
        {
            get => _selectedLogType;
            set => this.RaiseAndSetIfChanged(ref _selectedLogType, value);
        }

        private bool _handlePrinterChangesOnSave;
        public bool HandlePrinterChangesOnSave
        {
            get => _handlePrinterChangesOnSave;
            set => this.RaiseAndSetIfChanged(ref _handlePrinterChangesOnSave, value);
        }

        private bool _enableBrowserPdfExtension;
        public bool EnableBrowserPdfExtension
        {
            get => _enableBrowserPdfExtension;
            set => this.RaiseAndSetIfChanged(ref _enableBrowserPdfExtension, value);
        }

        private bool _enableDebugMode;
        public bool EnableDebugMode
        {
            get => _enableDebugMode;
            set => this.RaiseAndSetIfChanged(ref _enableDebugMode, value);
        }

        private bool m_isUpdateAvailable;
        public bool IsUpdateAvailable
        {
            get => m_isUpdateAvailable;
            set => this.RaiseAndSetIfChanged(ref m_isUpdateAvailable, value);
        }

        private string m_restartToUpdateText;
        public string RestartToUpdateText
        {
            get => m_restartToUpdateText;
            set => this.RaiseAndSetIfChanged(ref m_restartToUpdateText, value);
        }

        /// <summary>
        /// Computed once in the constructor, so it does not reflect an installation that appears or
        /// disappears while the window is open.
        /// </summary>
        public bool CanShowClawPdfInstallationError { get; }

        public string ClawPdfInstallationErrorMessage => "clawPDF could not be found in C:\\Program Files (x86) or C:\\Program Files.\nPrinters cannot be added or removed and documents cannot be printed.\nPlease reinstall CAT Client";

        public bool CanAddMultiplePrinters => PrinterManagerBase.CanInstallMultiplePrinters;
        public bool ShowSpoolListenerConfigs { get; }

        [Reactive]
        public bool ShowConfigurationVersion { get; set; }

        [Reactive]
        public string ConfigurationVersion { get; set; }

        [Reactive]
        public bool ShowRemovedConfigTokenMessage { get; set; }

        [Reactive]
        public string RemovedConfigTokenMessage { get; set; }

        /// <summary>
        /// True only while CloseCommand is saving. The finally block resets it even if the save
        /// throws.
        /// </summary>
        private bool m_isSaving;
        public bool IsSaving => m_isSaving;

        /// <summary>
        /// The view must assign this before CloseCommand runs, because CloseCommand invokes it with
        /// true after saving.
        /// </summary>
        public Action<bool> CloseWindowAction { get; set; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> OpenUploadSettingsEditWindowCommand { get; }
        public ReactiveCommand<UploadSettingViewModel, Unit> DeleteUploadSettingCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenDownloadSettingsEditWindowCommand { get; }
        public ReactiveCommand<DownloadSettingViewModel, Unit> DeleteDownloadSettingCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenLogsFolderCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenLogsCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenSystemLogsCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenLprPrinterQueueEditWindowCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenSpoolListenerConfigEditWindowCommand { get; }
        public ReactiveCommand<SpoolListenerViewModel, Unit> DeleteSpoolListenerConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenPrinterSettingEditWindowCommand { get; }
        public ReactiveCommand<PrinterSettingViewModel, Unit> DeletePrinterSettingCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenServerArchiveSettingEditWindowCommand { get; }
        public ReactiveCommand<ServerArchiveSettingViewModel, Unit> DeleteServerArchiveSettingCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenRawTcpPrinterConfigEditWindowCommand { get; }
        public ReactiveCommand<TcpPrinterConfigViewModel, Unit> DeleteRawTcpPrinterConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> ShowClawPdfInstallationErrorMsgBox { get; }
        public ReactiveCommand<Unit, Unit> ManageTaskSchedulerJobsCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenSystemConfigurationWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenCatClientManual { get; }
        public ReactiveCommand<Unit, Unit> RestartCATWithNewVersionCommand { get; }

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Reads and writes the autostart entry on each access instead of caching it. A null result
        /// from the getter is shown as disabled.
        /// </summary>
        public bool IsAutostartEnabled { get => Startup.GetAutostartEnabled(App.STARTUP_REG_VALUE_NAME, MiscUtils.GetLauncherPathOrAppPath()) ?? false; set => Startup.SetAutostartEnabled(value, App.STARTUP_REG_VALUE_NAME, MiscUtils.GetLauncherPathOrAppPath()); }
#pragma warning restore IDE0060 // Remove unused parameter

        public SettingsWindowViewModel(Func<bool> close)
        {
            _close = close;

            // Upload settings are wrapped in item view models on the main thread so the bound
            // collection changes only on the UI thread.
            UploadSettings.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(us => new UploadSettingViewModel(us))
                .Bind(out _uploadSettingsViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            DownloadSettings.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(ds => new DownloadSettingViewModel(ds))
                .Bind(out _downloadSettingsViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            SpoolListenerConfigs.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(slc => new SpoolListenerViewModel(slc))
                .Bind(out _spoolListenerViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            // Each printer view model also receives the whole PrinterSettings list, so it can see
            // the other printer entries.
            PrinterSettings.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(ps => new PrinterSettingViewModel(ps, PrinterSettings))
                .Bind(out _printerSettingsViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            ServerArchiveSettings.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(sas => new ServerArchiveSettingViewModel(sas))
                .Bind(out _serverArchiveSettingsViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            // No Transform step is needed here, because this list already holds view models.
            TcpPrinterConfigs.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _tcpPrinterConfigsViewModels)
                .Subscribe()
                .DisposeWith(_disposables);

            // Runs after every Bind call, so the initial items flow into the bound collections.
            ReloadConfigurations();

            // Fills the log choices with the LogType names. The log commands parse the selected
            // name back with Enum.TryParse.
            LogTypes.AddRange(Enum.GetValues(typeof(LogType)).Cast<LogType>().Select(x => x.ToString()));

            // Started without awaiting, and its task is discarded. It receives the UploadSettings
            // list that was filled by ReloadConfigurations just above.
            _ = BackgroundTaskHelper.ExecuteBackgroundTaskAsync(() => GeneralBackgroundTasks.CheckArchives(UploadSettings), nameof(GeneralBackgroundTasks.CheckArchives)).ConfigureAwait(false);

            // Saving happens before the close action, so a save that throws leaves the window open
            // and skips CloseWindowAction.
            CloseCommand = ReactiveCommand.Create(() => {
                m_isSaving = true;
                try
                {
                    SaveAndRestartServices();
                    CloseWindowAction.Invoke(true);
                }
                finally
                {
                    m_isSaving = false;
                }
            });

            // The blank setting is added before the dialog opens so it shows in the list while
            // being edited. Any result other than true removes it again at the index it was added
            // at. For example, with three settings the new one sits at index 3 and RemoveAt(3)
            // drops it on cancel.
            OpenUploadSettingsEditWindowCommand = ReactiveCommand.Create(() => {
                UploadSettingEditWindow window = new UploadSettingEditWindow();
                UploadSetting uploadSetting = new UploadSetting();

                int index = UploadSettings.Count;
                UploadSettings.Add(uploadSetting);
                if (window.ShowDialog(uploadSetting) is not true)
                {
                    UploadSettings.RemoveAt(index);
                }
            });
            DeleteUploadSettingCommand = ReactiveCommand.Create<UploadSettingViewModel>((setting) => {
                UploadSettings.Remove(setting.UploadSetting);
            });

            // Same add-then-remove-on-cancel pattern as for upload settings, keyed by the index
            // the blank item was added at.
            OpenDownloadSettingsEditWindowCommand = ReactiveCommand.Create(() => {
                DownloadSettingEditWindow window = new DownloadSettingEditWindow();
                DownloadSetting downloadSetting = new DownloadSetting();

                int index = DownloadSettings.Count;
                DownloadSettings.Add(downloadSetting);
                if (window.ShowDialog(downloadSetting) is not true)
                {
                    DownloadSettings.RemoveAt(index);
                }
            });
            DeleteDownloadSettingCommand = ReactiveCommand.Create<DownloadSettingViewModel>((setting) => {
                DownloadSettings.Remove(setting.DownloadSetting);
            });

            // Acts only when the selection parses as a LogType; a null or unknown string does
            // nothing. Clearing SelectedLogType afterwards resets the choice, so the next command
            // needs a new selection.
            OpenLogsFolderCommand = ReactiveCommand.Create(() => {
                if (Enum.TryParse(SelectedLogType, out LogType type))
                {
                    LogFileManager.OpenLogFolder(type);
                    SelectedLogType = null;
                }
            });
            OpenLogsCommand = ReactiveCommand.Create(() => {
                if (Enum.TryParse(SelectedLogType, out LogType type))
                {
                    LogFileManager.OpenLatestLogFile(type);
                    SelectedLogType = null;
                }
            });

            // Same add-then-remove-on-cancel pattern, applied to spool listener configs.
            OpenSpoolListenerConfigEditWindowCommand = ReactiveCommand.Create(() => {
                SpoolListenerConfigEditWindow window = new SpoolListenerConfigEditWindow();
                SpoolListenerConfig spoolListenerConfig = new SpoolListenerConfig();

                int index = SpoolListenerConfigs.Count;
                SpoolListenerConfigs.Add(spoolListenerConfig);
                if (window.ShowDialog(spoolListenerConfig) is not true)
                {
                    SpoolListenerConfigs.RemoveAt(index);
                }
            });
            DeleteSpoolListenerConfigCommand = ReactiveCommand.Create<SpoolListenerViewModel>((configVm) => {
                SpoolListenerConfigs.Remove(configVm.SpoolListenerConfig);
            });

            // The dialog also receives the whole PrinterSettings list, which already contains the
            // new blank entry at the end.
            OpenPrinterSettingEditWindowCommand = ReactiveCommand.Create(() => {
                PrinterSettingEditWindow window = new PrinterSettingEditWindow();
                PrinterSetting printerSetting = new PrinterSetting();

                int index = PrinterSettings.Count;
                PrinterSettings.Add(printerSetting);
                if (window.ShowDialog(printerSetting, PrinterSettings) is not true)
                {
                    PrinterSettings.RemoveAt(index);
                }
            });
            DeletePrinterSettingCommand = ReactiveCommand.Create<PrinterSettingViewModel>((setting) => {
                PrinterSettings.Remove(setting.PrinterSetting);
            });

            // Same add-then-remove-on-cancel pattern, applied to server archive settings.
            OpenServerArchiveSettingEditWindowCommand = ReactiveCommand.Create(() => {
                ServerArchiveSettingEditWindow window = new ServerArchiveSettingEditWindow();
                ServerArchiveSetting serverArchiveSetting = new ServerArchiveSetting();

                int index = ServerArchiveSettings.Count;
                ServerArchiveSettings.Add(serverArchiveSetting);
                if (window.ShowDialog(serverArchiveSetting) is not true)
                {
                    ServerArchiveSettings.RemoveAt(index);
                }
            });
            DeleteServerArchiveSettingCommand = ReactiveCommand.Create<ServerArchiveSettingViewModel>((setting) => {
                ServerArchiveSettings.Remove(setting.ServerArchiveSetting);
            });

            // The new config is removed after the dialog whatever the result. It is added back at
            // the end only when the dialog returns true, so the bound collection gets a fresh add
            // of the edited item.
            OpenRawTcpPrinterConfigEditWindowCommand = ReactiveCommand.Create(() => {
                TcpPrinterConfigEditWindow window = new TcpPrinterConfigEditWindow();
                TcpPrinterConfigViewModel tcpPrinterConfig = new TcpPrinterConfigViewModel(new Model.TcpPrinterConfig.TcpPrinterConfigBase());

                int index = TcpPrinterConfigs.Count;
                TcpPrinterConfigs.Add(tcpPrinterConfig);
                bool? result = window.ShowDialog(tcpPrinterConfig);
                TcpPrinterConfigs.RemoveAt(index);

                if (result == true)
                {
                    TcpPrinterConfigs.Add(tcpPrinterConfig);
                }
            });
            // Removes the view model itself, because TcpPrinterConfigs stores view models rather
            // than configs.
            DeleteRawTcpPrinterConfigCommand = ReactiveCommand.Create<TcpPrinterConfigViewModel>((setting) => {
                TcpPrinterConfigs.Remove(setting);
            });

            ShowClawPdfInstallationErrorMsgBox = ReactiveCommand.Create(() => {
                MessageBox.Show(ClawPdfInstallationErrorMessage, "clawPDF installation error", MessageBoxButton.OK, MessageBoxImage.Hand);
            });

            ManageTaskSchedulerJobsCommand = ReactiveCommand.Create(() => {
                Window window = new TaskSchedulerJobWindow();
                window.ShowDialog();
            });

            // Seeds the dialog with the current host. On confirmation it copies the host back and
            // looks up the matching server; if none matches, the null assignment is ignored and
            // the custom host stays in ServerSchemeHost. The version and token messages are
            // refreshed after every close, whether confirmed or not.
            OpenSystemConfigurationWindowCommand = ReactiveCommand.Create(() => {
                SystemConfigurationWindow scWindow = new SystemConfigurationWindow(false, ServerSchemeHost);
                bool? res = scWindow.ShowDialog();
                if (res == true)
                {
                    ServerSchemeHost = scWindow.ViewModel.ServerSchemeHost;
                    SelectedServer = ServerInfo.GetServerByUrl(ServerSchemeHost is not null ? new Uri(ServerSchemeHost) : null);
                }
                SetConfigurationVersion();
                SetRemovedConfigTokenMessage();
            });

            // The started process handle is disposed as soon as it is returned; nothing waits for
            // it.
            OpenCatClientManual = ReactiveCommand.Create(() => {
                using Process _ = Process.Start("https://manual.example/cat-client-manual");
            });

            // Evaluated once here, after the commands are set up.
            CanShowClawPdfInstallationError = GetCanShowClawPdfInstallationError();

            // Both service checks come from one enumeration of installed services. The results fix
            // which sections the window shows for its whole lifetime.
            DoServicesExist(out bool doesTcpPrinterServiceExist, out bool doesSpoolListenerServiceExist);
            ShowTcpPrinterSettings = doesTcpPrinterServiceExist;
            ShowSpoolListenerConfigs = doesSpoolListenerServiceExist;

            // The token message must be set after the version line, because
            // SetRemovedConfigTokenMessage may hide the version again.
            SetConfigurationVersion();
            SetRemovedConfigTokenMessage();

            // The handler marshals to the UI dispatcher before touching bound properties. It is
            // attached before WaitForSignal starts listening.
            UpdateSignalService.UpdateInstalled += (object s, Version newVersion) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RestartToUpdateText = $"New Version installed: {newVersion}.\nClick here to restart CAT with the new version";
                    IsUpdateAvailable = true;
                });
            };
            UpdateSignalService.WaitForSignal();
            // Restarts only if _close reports that the window closed. If TryRestartNewVersion
            // fails, the settings window is shown again.
            RestartCATWithNewVersionCommand = ReactiveCommand.Create(() =>
            {
                if (_close())
                {
                    if (!App.TryRestartNewVersion())
                        SettingsWindow.ShowDialogAndSetMainWindowTopmost();
                }
            });
        }

        /// <summary>
        /// Shows a version line only when a config token is set; otherwise the text is cleared. The
        /// version comes from a file in the Internal folder under the program-data config path, and
        /// "(Unknown)" is shown when the file is missing.
        /// </summary>
        private void SetConfigurationVersion()
        {
            ShowConfigurationVersion = !string.IsNullOrEmpty(IoC.SystemConfigurationProvider.Instance.ConfigToken);

            if (!ShowConfigurationVersion)
            {
                ConfigurationVersion = null;
                return;
            }

            string savePath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal", "configurationVersion.txt");
            ConfigurationVersion = "Configuration Version: " + (File.Exists(savePath) ? File.ReadAllText(savePath) : "(Unknown)");
        }

        /// <summary>
        /// The file's presence alone turns the message on and hides the version line. This
        /// overrides SetConfigurationVersion, so it must run after it. The file's text is inserted
        /// into the message as read.
        /// </summary>
        private void SetRemovedConfigTokenMessage()
        {
            string savePath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal", "removedConfigToken.txt");
            if (!File.Exists(savePath))
            {
                ShowRemovedConfigTokenMessage = false;
                return;
            }

            ShowConfigurationVersion = false;
            ShowRemovedConfigTokenMessage = true;
            string removedToken = File.ReadAllText(savePath);
            RemovedConfigTokenMessage = "Previous Config Token has been removed because it is longer than 19 characters: " + removedToken + "\nYou can set a new Config Token in the System Configuration Window.";
        }

        /// <summary>
        /// Discards any unsaved edits by reloading both the setting lists and the scalar
        /// configuration values from the shared stores.
        /// </summary>
        public void ReloadConfigurations()
        {
            ReloadSettings();
            ReloadConfiguration();
        }

        /// <summary>
        /// Each list is cleared and refilled with clones, so edits in the window never change the
        /// shared instances directly. Spool listener configs are rebuilt from PrinterName and
        /// InterfaceToken, the two fields DidConfigurationChange later compares.
        /// </summary>
        private void ReloadSettings()
        {
            UploadSettings.Clear();
            UploadSettings.AddRange(Setting<UploadSetting>.Instances.Items.Select(x => x.Clone()));

            DownloadSettings.Clear();
            DownloadSettings.AddRange(Setting<DownloadSetting>.Instances.Items.Select(x => x.Clone()));

            TcpPrinterConfigs.Clear();
            TcpPrinterConfigs.AddRange(IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.Select(x => new TcpPrinterConfigViewModel(x.Clone())));

            SpoolListenerConfigs.Clear();
            SpoolListenerConfigs.AddRange(IoC.ConfigurationProvider.Instance.SpoolListenerConfigs.Select(x => new SpoolListenerConfig(x.PrinterName, x.InterfaceToken)));

            PrinterSettings.Clear();
            PrinterSettings.AddRange(Setting<PrinterSetting>.Instances.Items.Select(x => x.Clone()));

            ServerArchiveSettings.Clear();
            ServerArchiveSettings.AddRange(Setting<ServerArchiveSetting>.Instances.Items.Select(x => x.Clone()));
        }

        private void ReloadConfiguration()
        {
            HandlePrinterChangesOnSave = IoC.ConfigurationProvider.Instance.HandlePrinterChangesOnSave;
            EnableBrowserPdfExtension = IoC.ConfigurationProvider.Instance.EnableChromePdfExtension;
            EnableDebugMode = IoC.ConfigurationProvider.Instance.EnableDebugMode;
            ServerSchemeHost = IoC.SystemConfigurationProvider.Instance.ServerSchemeHost;
            SelectedServer = ServerInfo.GetServerByUrl(ServerSchemeHost is not null ? new Uri(ServerSchemeHost) : null);
            if (SelectedServer is not null && IoC.SystemConfigurationProvider.Instance.ServerSchemeHost != ServerSchemeHost)
            {
                IoC.SystemConfigurationProvider.Instance.ServerSchemeHost = ServerSchemeHost;
                IoC.SystemConfigurationProvider.Save();
            }
        }

        /// <summary>
        /// The settings files and configuration are persisted only after the in-memory apply
        /// succeeds. TryApplyConfiguration as shown returns true on every path.
        /// </summary>
        private bool TryApplyAndSaveConfigurations()
        {
            if (!TryApplyConfigurations())
                return false;

            Setting<UploadSetting>.Save();
            Setting<DownloadSetting>.Save();
            Setting<PrinterSetting>.Save();
            Setting<ServerArchiveSetting>.Save();
            IoC.ConfigurationProvider.Save();
            return true;
        }

        /// <summary>
        /// The configuration is applied first; the setting lists are copied into the shared
        /// instances only when that step reports success.
        /// </summary>
        private bool TryApplyConfigurations()
        {
            if (TryApplyConfiguration())
            {
                ApplySettings();
                return true;
            }
            return false;
        }

        /// <summary>
        /// TCP enablement is computed before the stored list is overwritten, because the "before"
        /// value is read from that stored list. The edited lists and flags are then copied into the
        /// configuration, both providers are saved, and the service is reconfigured only when
        /// enablement flipped.
        /// </summary>
        private bool TryApplyConfiguration()
        {
            bool isTcpPrinterEnabled = IsTcpPrinterEnabled(out bool wasTcpPrinterEnabled);

            // The stored TCP list receives each view model's TcpPrinterConfig, and the stored
            // spool list receives the edited items themselves.
            IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.Clear();
            IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.AddRange(TcpPrinterConfigs.Items.Select(x => x.TcpPrinterConfig));
            IoC.ConfigurationProvider.Instance.SpoolListenerConfigs.Clear();
            IoC.ConfigurationProvider.Instance.SpoolListenerConfigs.AddRange(SpoolListenerConfigs.Items);

            IoC.ConfigurationProvider.Instance.HandlePrinterChangesOnSave = HandlePrinterChangesOnSave;
            // Prompts only when the browser extension is being switched on from off and the
            // machine does not report a domain join. The new value is stored whatever the user
            // answers.
            if (EnableBrowserPdfExtension && !IoC.ConfigurationProvider.Instance.EnableChromePdfExtension && !IsMachinePartOfDomain())
            {
                var result = MessageBox.Show("Computer is not part of a Windows Domain. Extension can be installed automatically for Firefox, but not for Chrome / Edge.\nDo you want to open the Chrome WebStore to install the extension manually?", "Extension error", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    OpenChromeWebStoreExtension();
                }
            }
            IoC.ConfigurationProvider.Instance.EnableChromePdfExtension = EnableBrowserPdfExtension;
            IoC.ConfigurationProvider.Instance.EnableDebugMode = EnableDebugMode;
            IoC.ConfigurationProvider.Save();

            IoC.SystemConfigurationProvider.Instance.ServerSchemeHost = ServerSchemeHost;
            IoC.SystemConfigurationProvider.Save();

            // Apply settings to TCP Printer service
            if (isTcpPrinterEnabled != wasTcpPrinterEnabled)
            {
                // Runs on the thread pool and is not awaited. Going from no TCP configs to one
                // passes disabled = false, so the service is set up with "/r" and
                // start=delayed-auto.
                _ = Task.Run(() => ApplyConfigurationToService(!isTcpPrinterEnabled));
            }

            return true;
        }

        /// <summary>
        /// Both probes always run. The WMI PartOfDomain value wins when WMI returns a boolean;
        /// otherwise the Active Directory result decides.
        /// </summary>
        private static bool IsMachinePartOfDomain()
        {
            bool? isDomainJoinedWmi = null;
            try
            {
                using var domainCheckSearcher = new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
                // If the query yields several rows, the last boolean PartOfDomain value is kept. A
                // failed query leaves the result null.
                foreach (var queryObj in domainCheckSearcher.Get().Cast<ManagementObject>())
                {
                    if (queryObj["PartOfDomain"] is bool partOfDomainWmi)
                    {
                        isDomainJoinedWmi = partOfDomainWmi;
                    }
                }
                Debug.WriteLine($"DomainCheck Debug: WMI: {isDomainJoinedWmi}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DomainCheck Debug: WMI: Exception: {ex}");
            }

            // Only ActiveDirectoryObjectNotFoundException counts as not joined. Any other
            // exception is treated as joined.
            bool isDomainJoined;
            try
            {
                Domain.GetComputerDomain();
                Debug.WriteLine("DomainCheck Debug: Domain.GetComputerDomain: true");
                isDomainJoined = true;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                Debug.WriteLine("DomainCheck Debug: Domain.GetComputerDomain: false");
                isDomainJoined = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DomainCheck Debug: Domain.GetComputerDomain: Exception (assuming: true): {ex}");
                isDomainJoined = true;
            }

            return isDomainJoinedWmi ?? isDomainJoined;
        }

        private static void OpenChromeWebStoreExtension()
        {
            // The returned process handle, if any, is disposed immediately.
            Process.Start(new ProcessStartInfo("https://chromewebstore.google.com/detail/cat-client/EXTENSION_ID_PLACEHOLDER"))?.Dispose();
        }

        /// <summary>
        /// Each shared Instances list is locked while its contents are replaced with the edited
        /// items. Upload, printer and server archive lists are replaced wholesale. Download
        /// settings first take Cookie and CurrentOldest from the live instances with the same Id,
        /// so that state is kept across the replacement.
        /// </summary>
        private void ApplySettings()
        {
            lock (Setting<UploadSetting>.Instances)
            {
                Setting<UploadSetting>.Instances.Clear();
                Setting<UploadSetting>.Instances.AddRange(UploadSettings.Items);
            }

            lock (Setting<DownloadSetting>.Instances)
            {
                ApplySettingsFromInstances(Setting<DownloadSetting>.Instances.Items.ToArray(), DownloadSettings.Items.ToArray(),
                    (instance, current) =>
                    {
                        current.Cookie = instance.Cookie;

                        // CurrentOldest is copied from the live instance only when the edited copy
                        // already holds a non-default date; a copy left at default(DateTime) stays
                        // at default.
                        if (current.CurrentOldest != default(DateTime))
                        {
                            current.CurrentOldest = instance.CurrentOldest;
                        }
                    });

                Setting<DownloadSetting>.Instances.Clear();
                Setting<DownloadSetting>.Instances.AddRange(DownloadSettings.Items);
            }

            lock (Setting<PrinterSetting>.Instances)
            {
                Setting<PrinterSetting>.Instances.Clear();
                Setting<PrinterSetting>.Instances.AddRange(PrinterSettings.Items);
            }

            lock (Setting<ServerArchiveSetting>.Instances)
            {
                Setting<ServerArchiveSetting>.Instances.Clear();
                Setting<ServerArchiveSetting>.Instances.AddRange(ServerArchiveSettings.Items);
            }
        }

        /// <summary>
        /// Pairs items by equal Id with a nested loop and calls apply(instance, current) for each
        /// pair. Edited items with no matching instance are left unchanged. If Ids repeat, apply
        /// runs once per matching pair.
        /// </summary>
        private static void ApplySettingsFromInstances<TSetting>(TSetting[] instances, TSetting[] currentSettings, Action<TSetting, TSetting> apply) where TSetting : Setting<TSetting>
        {
            for (int i = 0; i < currentSettings.Length; i++)
            {
                for (int j = 0; j < instances.Length; j++)
                {
                    if (instances[j].Id == currentSettings[i].Id)
                    {
                        apply(instances[j], currentSettings[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first detected difference. Download settings compare Password even though
        /// it carries JsonIgnore, and skip CurrentOldest and EncryptedPassword. The other lists
        /// pass null for the include list and no ignore names.
        /// </summary>
        public bool DidSettingsChange()
        {
            return DidSettingChange(Setting<UploadSetting>.Instances.Items.ToArray(), UploadSettings.Items.ToArray(), null)
                || DidSettingChange(Setting<DownloadSetting>.Instances.Items.ToArray(), DownloadSettings.Items.ToArray(), ["Password"], ["CurrentOldest", "EncryptedPassword"])
                || DidSettingChange(Setting<PrinterSetting>.Instances.Items.ToArray(), PrinterSettings.Items.ToArray(), null)
                || DidSettingChange(Setting<ServerArchiveSetting>.Instances.Items.ToArray(), ServerArchiveSettings.Items.ToArray(), null)
                || DidConfigurationChange();
        }

        /// <summary>
        /// Items are compared by position, so a different count, or the same items in a new order,
        /// counts as a change. Only public instance properties declared on TSetting itself are
        /// checked, which excludes inherited ones. JsonIgnore properties are skipped unless they
        /// are named in includePropsWithJsonIgnore.
        /// </summary>
        private static bool DidSettingChange<TSetting>(TSetting[] onLoad, TSetting[] current, string[] includePropsWithJsonIgnore, params string[] ignoreProperties)
        {
            if (onLoad.Length != current.Length)
            {
                Debug.WriteLine($"{typeof(TSetting).Name} changed: Before: {onLoad.Length}; Current: {current.Length}");
                return true;
            }

            PropertyInfo[] properties = typeof(TSetting).GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public).Where(x => !ignoreProperties.Contains(x.Name) && (x.GetCustomAttribute<JsonIgnoreAttribute>() is null || (includePropsWithJsonIgnore is not null && includePropsWithJsonIgnore.Contains(x.Name)))).ToArray();
            for (int i = 0; i < onLoad.Length; i++)
            {
                foreach (PropertyInfo prop in properties)
                {
                    object onLoadValue = prop.GetValue(onLoad[i]);
                    object currentValue = prop.GetValue(current[i]);
                    // The first property that differs is logged with its index and both values,
                    // and the method returns true without checking the rest.
                    if (!IsPropertyUnchanged<TSetting>(prop.PropertyType, onLoadValue, currentValue))
                    {
                        Debug.WriteLine($"{typeof(TSetting).Name} changed: {prop.Name} ({i}): \"{onLoadValue}\" --> \"{currentValue}\"");
                        return true;
                    }
                }
            }

            Debug.WriteLine(typeof(TSetting).Name + " didn't change");
            return false;
        }

        /// <summary>
        /// Strings treat null, empty and whitespace-only as equal, so a field cleared from null to
        /// "" is not a change; other strings use ordinal equality. Every other type goes through
        /// object.Equals, which compares reference types without an Equals override by reference.
        /// </summary>
        internal static bool IsPropertyUnchanged<TSetting>(Type propertyType, object onLoadValue, object currentValue)
        {
            if (propertyType == typeof(string))
            {
                string onLoadString = (string)onLoadValue;
                string curString = (string)currentValue;
                return (string.IsNullOrWhiteSpace(onLoadString) && string.IsNullOrWhiteSpace(curString)) || onLoadString == curString;
            }

            return object.Equals(onLoadValue, currentValue);
        }

        /// <summary>
        /// Checks the four scalar values and the spool list count first. It then compares spool
        /// configs pairwise by PrinterName and InterfaceToken, and TCP configs pairwise in order
        /// through IsSame; any mismatch returns true.
        /// </summary>
        private bool DidConfigurationChange()
        {
            Configuration config = IoC.ConfigurationProvider.Instance;
            if (!(HandlePrinterChangesOnSave == config.HandlePrinterChangesOnSave
                && EnableDebugMode == config.EnableDebugMode
                && EnableBrowserPdfExtension == config.EnableChromePdfExtension
                && ServerSchemeHost == IoC.SystemConfigurationProvider.Instance.ServerSchemeHost) || SpoolListenerConfigs.Count != config.SpoolListenerConfigs.Count)
                return true;

            int i = 0;
            foreach (SpoolListenerConfig slc in SpoolListenerConfigs.Items)
            {
                if (slc.PrinterName != config.SpoolListenerConfigs[i].PrinterName ||
                    slc.InterfaceToken != config.SpoolListenerConfigs[i].InterfaceToken)
                {
                    return true;
                }
                i++;
            }

            TcpPrinterConfigViewModel[] items = TcpPrinterConfigs.Items.ToArray();
            if (items.Length != config.TcpPrinterConfigs.Count)
                return true;

            i = 0;
            foreach (var tpc in config.TcpPrinterConfigs)
            {
                if (!items[i].TcpPrinterConfig.IsSame(tpc))
                {
                    return true;
                }
                i++;
            }

            return false;
        }

        /// <summary>
        /// Printer changes must be detected before applying, because ApplySettings puts the edited
        /// items into Setting&lt;PrinterSetting&gt;.Instances; comparing afterwards would find them
        /// equal. The services are restarted only after a successful save.
        /// </summary>
        public void SaveAndRestartServices()
        {
            bool printerSettingsChangedToBeHandled = DidPrinterSettingsChangeToBeHandled();
            if (TryApplyAndSaveConfigurations())
            {
                Service.UploadServiceHelper.BackgroundService.Restart(!App.IsInteractive);
                Service.DownloadServiceHelper.BackgroundService.Restart(!App.IsInteractive);
                // The elevated printer handling runs only when the option is on and an enable flag
                // or file-type registration actually changed. It starts on the thread pool and is
                // not awaited.
                if (HandlePrinterChangesOnSave && printerSettingsChangedToBeHandled)
                {
                    _ = Task.Run(HandlePrinterChangesInNewProcess);
                }
                GeneralBackgroundTasks.BlockAdobeReaderAutoOpenPdf();
            }
        }

        /// <summary>
        /// Reports an installation problem only when the active printer manager is the
        /// ClawPdfPrinterManager instance. The install path is re-evaluated before
        /// CanFindInstallation is read.
        /// </summary>
        private static bool GetCanShowClawPdfInstallationError()
        {
            if (PrinterManagerBase.PrinterManager is not null && PrinterManagerBase.PrinterManager == ClawPdfPrinterManager.Instance)
            {
                PrinterManagerBase.PrinterManager.ReevaluateInstallPath();
                return !PrinterManagerBase.PrinterManager.CanFindInstallation;
            }
            return false;
        }

        /// <summary>
        /// Matches installed services by their exact ServiceName constants.
        /// </summary>
        private void DoServicesExist(out bool doesTcpPrinterServiceExist, out bool doesSpoolListenerServiceExist)
        {
            ServiceController[] serviceControllers = ServiceController.GetServices();
            doesTcpPrinterServiceExist = serviceControllers.Any(x => x.ServiceName == Service.TcpPrinterService.TcpPrinterService.SERVICE_NAME);
            doesSpoolListenerServiceExist = serviceControllers.Any(x => x.ServiceName == Service.SpoolListenerService.SpoolListenerService.SERVICE_NAME);
        }

        /// <summary>
        /// Enablement here means having at least one TCP config. The "before" value comes from the
        /// stored configuration and the "now" value from the edited list.
        /// </summary>
        private bool IsTcpPrinterEnabled(out bool wasEnabledBefore)
        {
            wasEnabledBefore = IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.Count > 0;
            return TcpPrinterConfigs.Count > 0;
        }

        /// <summary>
        /// Launches the executing assembly with elevation ("runas", which needs UseShellExecute),
        /// with arguments chosen by the disabled flag. It waits only 50 ms, so a positive exit code
        /// is logged only if the process ends within that time. A Win32Exception from the launch is
        /// logged, and the configuration is saved again.
        /// </summary>
        private void ApplyConfigurationToService(bool disabled)
        {
            string startType = disabled ? "demand" : "delayed-auto";
            string parameter = disabled ? "-" : "/r";
            ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, $@"/tcpPrinterService {parameter} start={startType}")
            {
                Verb = "runas",
                UseShellExecute = true,
                CreateNoWindow = true,
            };
            try
            {
                using Process p = Process.Start(info);
                if (p.WaitForExit(50) && p.ExitCode > 0)
                {
                    Debug.WriteLine($"Encountered error when trying to start service. Error code: {p.ExitCode}");
                }
            }
            catch (Win32Exception ex)
            {
                Debug.WriteLine(ex);
                IoC.ConfigurationProvider.Save();
            }
        }

        /// <summary>
        /// Compares both directions. Old against new finds modified or removed entries, and new
        /// against old finds entries that were added.
        /// </summary>
        private bool DidPrinterSettingsChangeToBeHandled()
        {

#pragma warning disable CS8619 // Conversion of a null reference to a non-null reference is unsupported
            PrinterSetting[] oldSettings = (PrinterSetting[])Setting<PrinterSetting>.Instances.Items;
#pragma warning restore CS8619 // Conversion of a null reference to a non-null reference is unsupported
            PrinterSetting[] newSettings = PrinterSettings.Items.ToArray();

            if (DoSettingsContainChanges(oldSettings, newSettings) || DoSettingsContainChanges(newSettings, oldSettings))
                return true;

            Debug.WriteLine("No relevant printer changes");

            return false;
        }

        /// <summary>
        /// Pairs entries by Id and reports a change when EnablePdfPrinter differs or
        /// RegisterForFileType differs ignoring case, so "PDF" and "pdf" are equal. An entry
        /// missing from list2 counts only if it enables the PDF printer or registers a file type.
        /// For example, a new entry with EnablePdfPrinter false and an empty file type is not a
        /// change.
        /// </summary>
        internal static bool DoSettingsContainChanges(PrinterSetting[] list1, PrinterSetting[] list2)
        {
            foreach (PrinterSetting item1 in list1)
            {
                var item2 = list2.FirstOrDefault(x => x.Id == item1.Id);
                if (item2 is not null)
                {
                    string name = item1.Name;

                    bool pdf1 = item1.EnablePdfPrinter;
                    bool pdf2 = item2.EnablePdfPrinter;
                    if (pdf1 != pdf2)
                    {
                        Debug.WriteLine($"Printer settings changed (\"{name}\"): Enable changed from {pdf1} to {pdf2}");
                        return true;
                    }

                    string type1 = item1.RegisterForFileType;
                    string type2 = item2.RegisterForFileType;
                    if (!string.Equals(type1, type2, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.WriteLine($"Printer settings changed (\"{name}\"): File type changed from \"{type1}\" to \"{type2}\"");
                        return true;
                    }
                }
                else if (item1.EnablePdfPrinter || !string.IsNullOrEmpty(item1.RegisterForFileType))
                {
                    Debug.WriteLine($"PrinterSettings changed: \"{item1.Name}\" added");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts the executing assembly elevated with "/handlePrinterChanges" and does not wait
        /// for it to finish. A Win32Exception is logged. Native error 1223 additionally shows the
        /// message the code pairs with a cancelled elevation prompt.
        /// </summary>
        private void HandlePrinterChangesInNewProcess()
        {
            ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "/handlePrinterChanges")
            {
                Verb = "runas",
                UseShellExecute = true,
                CreateNoWindow = true,
            };

            try
            {
                using Process handlePrinterChanges = Process.Start(info);
            }
            catch (Win32Exception ex)
            {
                Debug.WriteLine(ex);
                if (ex.NativeErrorCode == 1223)
                {
                    MessageBox.Show("Could not handle printer changes because the UAC promt was cancelled", "Couldn't handle printer changes", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
    }
}
