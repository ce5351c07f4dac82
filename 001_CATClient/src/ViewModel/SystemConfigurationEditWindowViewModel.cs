/*
 * Backs the system configuration dialog by editing a clone of the current configuration, so
 * changes reach the shared provider only when Save succeeds. The constructor picks the server from
 * an override or the stored host, decrypts the proxy password for editing, and loads any
 * previously removed config token from a file. Save rejects tokens of 20 or more characters,
 * re-encrypts the password, writes the clone back through the provider and deletes the
 * removed-token file. The proxy test applies the current proxy settings process-wide and probes
 * the chosen server.
 */
using System;
using System.IO;
using System.Net;
using System.Reactive;
using System.Security.Cryptography;
using System.Windows;
using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Service;
using PrinoVan.Utils;
using IlxToolsLibrary;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.ViewModel
{
    public class SystemConfigurationEditWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// File whose content is shown as PreviousConfigToken; it is deleted after a successful
        /// save.
        /// </summary>
        private static readonly string _removedConfigTokenPath =
            Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal", "removedConfigToken.txt");
        private readonly bool _startedFromInstaller;
        private readonly Action<bool?> _closeAction;
        private string _serverSchemeHost;
        private ServerInfo _selectedServer;

        public System.Collections.Generic.List<ServerInfo> ServerCountries => ServerInfo.ServerInfos;

        public string ServerSchemeHost
        {
            get => _serverSchemeHost;
            set => this.RaiseAndSetIfChanged(ref _serverSchemeHost, value);
        }

        /// <summary>
        /// Null assignments are ignored, so a failed lookup leaves the old value; each non-null
        /// pick rewrites ServerSchemeHost from the server URL with trailing slashes trimmed.
        /// </summary>
        public ServerInfo SelectedServer
        {
            get => _selectedServer;
            set
            {
                if (value != null)
                {
                    this.RaiseAndSetIfChanged(ref _selectedServer, value);
                    ServerSchemeHost = _selectedServer.ServerUrl.ToString().TrimEnd('/');
                }
            }
        }

        public SystemConfiguration SystemConfiguration { get; }
        [Reactive] public string PreviousConfigToken { get; set; }
        [Reactive] public string ConfigToken { get; set; }
        [Reactive] public string DecryptedProxyPassword { get; set; }
        [Reactive] public string ProxyTestResult { get; set; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> TestProxyCommand { get; }

        public SystemConfigurationEditWindowViewModel(bool startedFromInstaller, string serverSchemeHostOverride, Action<bool?> closeAction)
        {
            _startedFromInstaller = startedFromInstaller;
            _closeAction = closeAction;

            // Working on a clone means closing the dialog without saving leaves the live
            // configuration untouched.
            SystemConfiguration =
                IoC.SystemConfigurationProvider.Instance.Clone();
            // The stored password is encrypted with LocalMachine scope; the clear text lives only
            // in this property for binding, and SaveCommand encrypts it again.
            DecryptedProxyPassword =
                PasswordUtils.DecryptPasswordIfPossible(SystemConfiguration.ProxyPassword,
                    DataProtectionScope.LocalMachine);
            ConfigToken = SystemConfiguration.ConfigToken;

            // A caller's override wins over the stored host; with neither, GetServerByUrl receives
            // null.
            string serverUrlStr = serverSchemeHostOverride ?? SystemConfiguration.ServerSchemeHost;
            SelectedServer =
                ServerInfo.GetServerByUrl(serverUrlStr != null ? new Uri(serverUrlStr) : null);
            // Because the setter drops null, an unmatched or missing URL leaves SelectedServer
            // null and this fixed default server is selected instead.
            if (SelectedServer == null)
            {
                SelectedServer = ServerInfo.GetServerByUrl(new Uri("https://att.bravera.de"));
            }

            if (File.Exists(_removedConfigTokenPath))
            {
                PreviousConfigToken = File.ReadAllText(_removedConfigTokenPath);
            }

            SaveCommand = ReactiveCommand.Create(() =>
            {
                // The limit is exclusive: 19 characters pass, 20 are rejected with an error and
                // nothing is saved.
                if (ConfigToken.Length >= 20)
                {
                    MessageBox.Show("Config Token must be shorter than 20 characters", "Config Token too long",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                SystemConfiguration.ProxyPassword =
                    PasswordUtils.EncryptPasswordIfPossible(DecryptedProxyPassword,
                        DataProtectionScope.LocalMachine);
                SystemConfiguration.ConfigToken = ConfigToken;
                // The host is written back only when opened from the installer; otherwise the
                // stored host is kept even if another server was picked.
                if (startedFromInstaller)
                {
                    SystemConfiguration.ServerSchemeHost = ServerSchemeHost;
                }
                // The provider's instance is replaced with the clone before Save so the edited
                // values are the ones persisted.
                IoC.SystemConfigurationProvider.Instance = SystemConfiguration;
                IoC.SystemConfigurationProvider.Save();

                // Deleting only after a successful save means a dialog closed without saving shows
                // the previous token again next time.
                if (File.Exists(_removedConfigTokenPath))
                {
                    File.Delete(_removedConfigTokenPath);
                }

                _closeAction(true);
            });
            TestProxyCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // This sets WebRequest.DefaultWebProxy for the whole process, not just the test;
                // an empty ProxyUrl means the system proxy, otherwise the given URL with local
                // addresses bypassed.
                if (string.IsNullOrEmpty(SystemConfiguration.ProxyUrl))
                {
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    WebRequest.DefaultWebProxy = new WebProxy(SystemConfiguration.ProxyUrl, true);
                }

                // Credentials are attached only when both user and password are non-empty, and use
                // the unsaved clear-text password from the dialog.
                if (!string.IsNullOrEmpty(SystemConfiguration.ProxyUser) &&
                    !string.IsNullOrEmpty(DecryptedProxyPassword))
                {
                    WebRequest.DefaultWebProxy.Credentials =
                        new NetworkCredential(SystemConfiguration.ProxyUser, DecryptedProxyPassword);
                }

                // Reduces the host to scheme and server, dropping any path or query; without a
                // host the same fixed default server is probed.
                string host = ServerSchemeHost != null
                    ? new Uri(ServerSchemeHost).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
                    : "https://att.bravera.de";
                ProxyAuthWindow.ProxyCheckResult result = await ProxyAuthWindow.CheckProxy(host, "");
                if (result.Successful)
                {
                    MessageBox.Show("Proxy Test was successful", "Proxy Test Result", MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
                else
                {
                    // Prefers the inner exception's message, falling back to the outer one.
                    MessageBox.Show($"Proxy Test failed at:\n{result.Exception.InnerException?.Message ?? result.Exception.Message}",
                        "Proxy Test Result", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
    }
}
