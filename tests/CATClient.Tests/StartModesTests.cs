using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Service;
using PrinoVan.Service.BackgroundTasks;
using PrinoVan.Utils;
using Xunit;

namespace CATClient.Tests
{
    /// <summary>The command-line modes of App.Main, below App: /setupSystemConfig,
    /// /doesSpoolListenerConfigExist, and the start's settings migration and config-token cleanup.</summary>
    public class StartModesTests : IDisposable
    {
        /// <summary>
        /// Both providers are captured because one test also replaces the configuration provider.
        /// </summary>
        readonly IConfigurationProvider<SystemConfiguration> _systemProviderBefore = IoC.SystemConfigurationProvider;
        readonly IConfigurationProvider<Configuration> _providerBefore = IoC.ConfigurationProvider;
        readonly MemoryProvider<SystemConfiguration> _system = new MemoryProvider<SystemConfiguration>(new SystemConfiguration());

        public StartModesTests() => IoC.SystemConfigurationProvider = _system;

        public void Dispose()
        {
            IoC.SystemConfigurationProvider = _systemProviderBefore;
            IoC.ConfigurationProvider = _providerBefore;
            SystemConfiguration.Instance = null; // loaded lazily again on next use
        }

        /// <summary>
        /// The first argument is the executable and the second is the mode; options follow as name
        /// and value pairs.
        /// </summary>
        static string[] Args(params string[] options) => new[] { "CATClient.exe", "/setupSystemConfig" }.Concat(options).ToArray();

        [Fact]
        public void SetupSystemConfigStoresTheGivenValuesWithHttpsAndAnEncryptedPassword()
        {
            // The plain http scheme is replaced by https, and the trailing option without a value
            // is ignored.
            bool overridden = GeneralBackgroundTasks.TryOverridingSystemConfigs(Args("/ServerSchemeHost", "http://srv.example",
                "/ConfigToken", "TOKEN1", "/ProxyUrl", "http://proxy.example:3128", "/ProxyUser", "proxyuser",
                "/ProxyPassword", "secret", "/VERYSILENT"));

            Assert.True(overridden);
            // All values together cause one save, not one per option.
            Assert.Equal(1, _system.Saves);
            var config = _system.Instance;
            Assert.Equal("https://srv.example", config.ServerSchemeHost);
            Assert.Equal("TOKEN1", config.ConfigToken);
            Assert.Equal("http://proxy.example:3128", config.ProxyUrl);
            Assert.Equal("proxyuser", config.ProxyUser);
            Assert.DoesNotContain("secret", config.ProxyPassword);
            // The password is stored encrypted for the machine scope, not for the current user.
            Assert.Equal("secret", PasswordUtils.DecryptPassword(config.ProxyPassword, DataProtectionScope.LocalMachine));
        }

        [Fact]
        public void SetupSystemConfigAddsHttpsMatchesNamesInAnyCaseAndIgnoresAMissingValue()
        {
            // Option names match in any case, and a host given without a scheme gets https added.
            Assert.True(GeneralBackgroundTasks.TryOverridingSystemConfigs(Args("/serverschemehost", "srv.example")));
            Assert.Equal("https://srv.example", _system.Instance.ServerSchemeHost);
            Assert.True(GeneralBackgroundTasks.TryOverridingSystemConfigs(Args("/ServerSchemeHost", "https://other.example")));
            Assert.Equal("https://other.example", _system.Instance.ServerSchemeHost);
            // Each successful override saves once.
            Assert.Equal(2, _system.Saves);

            // An option in the last place has no value; without any option nothing is overridden or saved
            // (App then opens SystemConfigurationWindow on first setup).
            Assert.False(GeneralBackgroundTasks.TryOverridingSystemConfigs(Args("/ConfigToken")));
            Assert.False(GeneralBackgroundTasks.TryOverridingSystemConfigs(Args("/VERYSILENT")));
            Assert.Null(_system.Instance.ConfigToken);
            Assert.Equal(2, _system.Saves);
        }

        [Fact]
        public void ConfigTokensShorterThan20CharactersAreKept()
        {
            // A token of 20 or more characters is written to ProgramData\...\Internal\removedConfigToken.txt and cleared:
            // ProgramData is /usr/share under Mono, so only the keeping side runs here.
            SystemConfiguration.Instance = new SystemConfiguration { ConfigToken = "1234567890123456789" };
            // 19 characters, one below the length at which the token is removed.
            GeneralBackgroundTasks.RemoveConfigTokenIfInvalid();
            Assert.Equal("1234567890123456789", SystemConfiguration.Instance.ConfigToken);
        }

        [Fact]
        public void DoesSpoolListenerConfigExistFollowsTheConfiguration()
        {
            var configuration = new Configuration();
            IoC.ConfigurationProvider = new MemoryProvider<Configuration>(configuration);
            Assert.False(SetupHelper.DoesSpoolListenerConfigExist()); // App.Main: exit code 0

            configuration.SpoolListenerConfigs.Add(new SpoolListenerConfig("CAT Printer", "TOKEN1"));
            Assert.True(SetupHelper.DoesSpoolListenerConfigExist()); // exit code 1
        }

        /// <summary>
        /// The old server value carries a path with {0} and {1} placeholders. Migration keeps only
        /// the scheme and host.
        /// </summary>
        const string OldExeConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""userSettings"" type=""System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
      <section name=""PrinoVan.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" allowExeDefinition=""MachineToLocalUser"" requirePermission=""false"" />
    </sectionGroup>
  </configSections>
  <userSettings>
    <PrinoVan.Properties.Settings>
      <setting name=""ServerSchemeHost"" serializeAs=""String""><value>https://old.example/uimport/pdf_import/app/{0}/{1}</value></setting>
      <setting name=""ProxyUser"" serializeAs=""String""><value /></setting>
      <setting name=""ProxyPassword"" serializeAs=""String""><value /></setting>
    </PrinoVan.Properties.Settings>
  </userSettings>
</configuration>";

        [Fact]
        public void SettingsOfThePreviousVersionAreMigrated()
        {
            // Layout before 2.3: <install>\<version>\CATClient.exe.config, the user's proxy settings (password encrypted
            // for the user) in %APPDATA%\bravera_GmbH\CATClient.exe_Url_<hash>\<version>\user.config.
            // The migrator finds the previous version beside AppDomain.BaseDirectory: run it in a domain based in "2.5.0.0".
            string root = Path.Combine(Path.GetTempPath(), "cat-start-" + Guid.NewGuid().ToString("N"));
            string current = Path.Combine(root, "install", "2.5.0.0");
            string previous = Path.Combine(root, "install", "2.4.0.0");
            string xdgBefore = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            AppDomain domain = null;
            try
            {
                Directory.CreateDirectory(current);
                Directory.CreateDirectory(previous);
                File.WriteAllText(Path.Combine(previous, "CATClient.exe.config"), OldExeConfig);
                // The new domain loads the test and app assemblies from its own base folder, so
                // they are copied there.
                foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                {
                    File.Copy(file, Path.Combine(current, Path.GetFileName(file)));
                }

                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "appdata"));
                // The domain's base folder is the current version folder, and its parent also
                // holds the previous version folder.
                domain = AppDomain.CreateDomain("migration", null, new AppDomainSetup { ApplicationBase = current + Path.DirectorySeparatorChar });
                // Static state such as IoC is separate in the new domain, so providers set there
                // leave this domain's untouched.
                domain.DoCallBack(MigrateInThisDomain);

                // The result comes back through domain data as a string array, which crosses the
                // domain boundary.
                var migrated = (string[])domain.GetData("migrated");
                Assert.Equal(new[] { "https://old.example", "olduser", "oldsecret" }, migrated);
            }
            finally
            {
                // Unloaded before the folder is deleted, since the domain loaded assemblies from
                // it.
                if (domain != null) AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdgBefore);
                Directory.Delete(root, true);
            }
        }

        static void MigrateInThisDomain()
        {
            // Under Mono this folder follows XDG_CONFIG_HOME. Environment variables belong to the
            // process, so the value set before creating the domain applies here too.
            string userConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "bravera_GmbH", "CATClient.exe_Url_abc123", "2.4.0.0", "user.config");
            Directory.CreateDirectory(Path.GetDirectoryName(userConfig));
            File.WriteAllText(userConfig, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><userSettings><PrinoVan.Properties.Settings>" +
                "<setting name=\"ProxyUser\" serializeAs=\"String\"><value>olduser</value></setting>" +
                "<setting name=\"ProxyPassword\" serializeAs=\"String\"><value>" +
                PasswordUtils.EncryptPassword("oldsecret", DataProtectionScope.CurrentUser) +
                "</value></setting></PrinoVan.Properties.Settings></userSettings></configuration>");

            var system = new MemoryProvider<SystemConfiguration>(new SystemConfiguration());
            IoC.SystemConfigurationProvider = system;
            SettingsMigrator.MigrateProxyUsernameAndPassword();
            SettingsMigrator.MigrateOdooUrl();

            AppDomain.CurrentDomain.SetData("migrated", new[] { system.Instance.ServerSchemeHost, system.Instance.ProxyUser,
                PasswordUtils.DecryptPassword(system.Instance.ProxyPassword, DataProtectionScope.LocalMachine) });
        }
    }
}
