using System.Diagnostics;
using System.IO;
using PrinoVan.IoCHelper;
using PrinoVan.Utils;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.Service
{
    public class SystemConfiguration
    {
        public const string SETTINGS_FILENAME = "SystemConfiguration.json";

        private static SystemConfiguration _instance;

        [Reactive, JsonProperty] public string ServerSchemeHost { get; set; }
        [Reactive, JsonProperty] public string ConfigToken { get; set; }
        [Reactive, JsonProperty] public string ProxyUrl { get; set; }
        [Reactive, JsonProperty] public string ProxyUser { get; set; }
        [Reactive, JsonProperty] public string ProxyPassword { get; set; }

        public static SystemConfiguration Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.WriteLine("Service system config: " + GetSettingsFullPath());

                    _instance = Load();
                }

                return _instance;
            }
            set => _instance = value;
        }

        protected internal static string GetSettingsFullPath()
        {
            var settingsPath = MiscUtils.GetConfigPathProgramData();
            return Path.Combine(settingsPath, SETTINGS_FILENAME);
        }

        protected static void SaveSettings(string filename, SystemConfiguration configuration)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            var json = JsonConvert.SerializeObject(configuration, Formatting.Indented);
            MiscUtils.SaveSettings(filename, json, true, true);
            MiscUtils.GiveEveryoneFullAccessToFile(filename);
        }

        public static void Save()
        {
            SaveSettings(GetSettingsFullPath(), _instance);
        }

        protected static SystemConfiguration LoadSettings(string filename, out bool createdNew)
        {
            if (File.Exists(filename))
            {
                MiscUtils.GiveEveryoneFullAccessToFile(filename);
                var json = File.ReadAllText(filename);
                createdNew = false;
                return JsonConvert.DeserializeObject<SystemConfiguration>(json);
            }

            createdNew = true;
            return new SystemConfiguration();
        }

        public static SystemConfiguration Load()
        {
            var systemSettings = LoadSettings(GetSettingsFullPath(), out var createdNew);
            CopySettingsFromConfiguration(systemSettings, createdNew);

            // Prior to version 2.3.2 the password was saved in plaintext: encrypt it for the machine, as every writer does
            if (systemSettings.ProxyPassword?.Length < 50)
            {
                systemSettings.ProxyPassword = PasswordUtils.EncryptPasswordIfPossible(systemSettings.ProxyPassword, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }

            // override default proxy settings
            if (!string.IsNullOrEmpty(systemSettings.ProxyUrl))
            {
                Debug.WriteLine("Overriding default proxy with system config: " + systemSettings.ProxyUrl);

                var proxy = new System.Net.WebProxy(new System.Uri(systemSettings.ProxyUrl), true);
                System.Net.ICredentials credentials = null;

                if (System.Net.WebRequest.DefaultWebProxy != null)
                {
                    credentials = System.Net.WebRequest.DefaultWebProxy.Credentials;
                }

                System.Net.WebRequest.DefaultWebProxy = proxy;
                System.Net.WebRequest.DefaultWebProxy.Credentials = credentials;
            }
            else
            {
                Debug.WriteLine($"No 'ProxyUrl' key in system config: {GetSettingsFullPath()}");
            }

            return systemSettings;
        }

        private static void CopySettingsFromConfiguration(SystemConfiguration systemConfiguration, bool createdNew)
        {
            var configuration = IoC.ConfigurationProvider.Instance;
            if (string.IsNullOrEmpty(systemConfiguration.ServerSchemeHost))
            {
                systemConfiguration.ServerSchemeHost = configuration.ServerSchemeHost;
            }

            if (!createdNew)
            {
                Debug.WriteLine("SystemConfiguration already exist. Won't copy Proxy settings from Configuration");
                return;
            }

            Debug.WriteLine("Created new SystemConfiguration. Copying Proxy settings from Configuration");

            systemConfiguration.ProxyUrl = IoC.ConfigurationProvider.Instance.ProxyUrl;
            systemConfiguration.ProxyUser = IoC.ConfigurationProvider.Instance.ProxyUser;
            systemConfiguration.ProxyPassword = IoC.ConfigurationProvider.Instance.ProxyPassword;
        }

        public static bool FileExists()
        {
            return File.Exists(GetSettingsFullPath());
        }

        public SystemConfiguration Clone()
        {
            return (SystemConfiguration) this.MemberwiseClone();
        }
    }
}
