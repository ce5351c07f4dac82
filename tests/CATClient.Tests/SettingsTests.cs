using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using DynamicData;
using Newtonsoft.Json;
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Model.TcpPrinterConfig;
using PrinoVan.Service;
using PrinoVan.ViewModel;
using ReactiveUI.Validation.Helpers;
using Xunit;

namespace CATClient.Tests
{
    /// <summary>
    /// Settings window and edit dialogs (jobs 2 and 3): the rules and the change detection their buttons rest on.
    /// Each test points the user config folder (XDG_CONFIG_HOME under Mono) at a temp folder of its own and puts
    /// the IoC configuration providers and the settings instances back afterwards.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// folder and its own in-memory providers.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SettingsTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Field initializers run before the constructor body swaps the providers, so these hold
        /// the values Dispose must put back.
        /// </summary>
        private readonly IConfigurationProvider<Configuration> _oldConfig = IoC.ConfigurationProvider;
        private readonly IConfigurationProvider<SystemConfiguration> _oldSystemConfig = IoC.SystemConfigurationProvider;
        private readonly MemoryProvider<Configuration> _config = new MemoryProvider<Configuration>(new Configuration());
        private readonly MemoryProvider<SystemConfiguration> _systemConfig = new MemoryProvider<SystemConfiguration>(new SystemConfiguration());

        public SettingsTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
            IoC.ConfigurationProvider = _config;
            IoC.SystemConfigurationProvider = _systemConfig;
            // The Instances lists are static and outlive a test, so entries left by an earlier
            // test are cleared before this one reads them.
            ClearInstances();
        }

        public void Dispose()
        {
            ClearInstances();
            IoC.ConfigurationProvider = _oldConfig;
            IoC.SystemConfigurationProvider = _oldSystemConfig;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            // Recursive, so every folder made by NewFolder goes with it.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each closed Setting&lt;T&gt; has its own static list, so every type in use needs its own
        /// Clear.
        /// </summary>
        private static void ClearInstances()
        {
            Setting<UploadSetting>.Instances.Clear();
            Setting<DownloadSetting>.Instances.Clear();
            Setting<PrinterSetting>.Instances.Clear();
            Setting<ServerArchiveSetting>.Instances.Clear();
        }

        /// <summary>
        /// Directory.CreateDirectory does not fail on an existing folder, so a test may ask for the
        /// same name twice and get the same full path.
        /// </summary>
        private string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

        [Fact]
        public void UploadDialogRefusesMissingPathsBadDelayAndRegexAndCancelRestoresTheSetting()
        {
            string source = NewFolder("source"), archive = NewFolder("archive");
            var setting = new UploadSetting { SourcePath = source, ProcessedTargetPath = archive, InterfaceToken = "token" };
            var vm = new UploadSettingEditWindowViewModel();
            bool? closed = null;
            // closed stays null until DoClose runs. Assert.False on a bool? fails on null, so the
            // later check proves the dialog closed with false.
            vm.DoClose = r => closed = r;
            vm.BeginEdit(setting);
            Assert.True(vm.ValidationContext.GetIsValid());
            Assert.Equal("", vm.ValidationErrorText);

            // The messages follow edits made on the setting itself, without going through the view
            // model.
            setting.SourcePath = "";
            Assert.Contains("A source path is required", vm.ValidationErrorText);
            setting.SourcePath = Path.Combine(_dir, "missing");
            Assert.Contains($"Path {setting.SourcePath} not found", vm.ValidationErrorText);
            setting.SourcePath = source;
            // The archive folder need not exist for the containment rule to be the reported fault.
            setting.ProcessedTargetPath = Path.Combine(source, "archive");
            Assert.Contains("The Archive path cannot be contained in the SourcePath", vm.ValidationErrorText);
            setting.ProcessedTargetPath = "";
            Assert.Contains("An archive path is required if don't move files is disabled", vm.ValidationErrorText);
            // Not moving files makes an empty archive path acceptable.
            setting.DontMoveFiles = true;
            Assert.True(vm.ValidationContext.GetIsValid());

            setting.UseFileSystemWatcher = true;
            // The delay is typed as text on the view model and is checked while the watcher is on.
            vm.UploadDelay = "soon";
            Assert.Contains("Please enter a valid upload delay", vm.ValidationErrorText);
            vm.UploadDelay = "5";
            // An unbalanced regex and a blank token are two separate faults, so exactly two
            // messages are expected.
            setting.FilePatternRegex = "([a-z";
            setting.InterfaceToken = " ";
            Assert.False(vm.ValidationContext.GetIsValid());
            Assert.Equal(2, vm.ValidationContext.Text.Count());
            Assert.Contains("Please enter an Interface Token", vm.ValidationErrorText);

            // Cancel: the setting gets back the values it had when the dialog opened
            vm.CancelCommand.Execute().Subscribe();
            Assert.False(closed);
            Assert.False(setting.IsEditing);
            Assert.Equal(archive, setting.ProcessedTargetPath);
            Assert.Equal("token", setting.InterfaceToken);
            Assert.False(setting.DontMoveFiles);
            // The regex was never set before the dialog opened, so cancelling brings back null
            // rather than the bad pattern.
            Assert.Null(setting.FilePatternRegex);
        }

        [Fact]
        public void ServerArchiveDialogRequiresAnExistingTargetPath()
        {
            var vm = new ServerArchiveSettingEditWindowViewModel();
            var setting = new ServerArchiveSetting { TargetPath = NewFolder("target"), DailyExecutionTime = new TimeSpan(18, 30, 0) };
            vm.BeginEdit(setting);
            Assert.True(vm.ValidationContext.GetIsValid());
            // 18 h 30 min is shown in hh:mm form, as "18:30".
            Assert.Equal("18:30", vm.DailyExecutionTime);

            setting.TargetPath = null;
            // Only the first failing path rule is reported, never both together.
            Assert.Equal(new[] { "A target path is required" }, vm.ValidationContext.Text);
            setting.TargetPath = Path.Combine(_dir, "gone");
            Assert.Equal(new[] { $"Path {setting.TargetPath} not found" }, vm.ValidationContext.Text);

            // Save parses the time only when the dialog is valid
            setting.TargetPath = NewFolder("target");
            // The first value has an hour out of range, the second is not a time, and the third
            // has a day part. All three give the same single message.
            foreach (var time in new[] { "25:00", "soon", "1.02:00" })
            {
                vm.DailyExecutionTime = time;
                Assert.Equal(new[] { "Please enter a valid daily execution time (hh:mm)" }, vm.ValidationContext.Text);
            }
            // A one-digit hour is accepted.
            vm.DailyExecutionTime = "6:05";
            Assert.True(vm.ValidationContext.GetIsValid());
        }

        [Fact]
        public void PrinterNameRuleRefusesIllegalCharactersAndOuterSpaces()
        {
            // The out value is the first illegal character. It is null when the name is legal, and
            // also when the only fault is a leading or trailing space.
            Assert.True(PrinterSetting.IsNameLegal("CAT PDF 2", out var none));
            Assert.Null(none);
            Assert.False(PrinterSetting.IsNameLegal("CAT/PDF", out var slash));
            Assert.Equal('/', slash);
            Assert.False(PrinterSetting.IsNameLegal("a:b", out var colon));
            Assert.Equal(':', colon);
            Assert.False(PrinterSetting.IsNameLegal(" CAT", out var leading));
            Assert.Null(leading);
            Assert.False(PrinterSetting.IsNameLegal("CAT ", out _));
        }

        /// <summary>
        /// The method is private and reached by name. A rename or a changed parameter list fails
        /// only when the test runs, not when it compiles.
        /// </summary>
        private static bool DoSettingsContainChanges(PrinterSetting[] list1, PrinterSetting[] list2) =>
            (bool)typeof(SettingsWindowViewModel).GetMethod("DoSettingsContainChanges", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { list1, list2 });

        [Fact]
        public void OnlyPdfPrinterAndFileTypeChangesAreHandledAsPrinterChanges()
        {
            var before = new PrinterSetting { Name = "CAT PDF", InterfaceToken = "a", RegisterForFileType = ".cat" };
            PrinterSetting After(Action<PrinterSetting> change)
            {
                var after = before.Clone();
                // Id is set explicitly so that both lists hold the same printer, and only the
                // change under test differs.
                after.Id = before.Id;
                change(after);
                return after;
            }
            // Checked both ways so that an entry present in just one list counts, whichever list
            // it is in.
            bool Changed(PrinterSetting[] oldSettings, PrinterSetting[] newSettings) =>
                DoSettingsContainChanges(oldSettings, newSettings) || DoSettingsContainChanges(newSettings, oldSettings);

            Assert.False(Changed(new[] { before }, new[] { After(p => { p.InterfaceToken = "b"; p.PrintOnUpload = true; }) }));
            // A file type that differs only by the leading dot and by case is not a change.
            Assert.False(Changed(new[] { before }, new[] { After(p => p.RegisterForFileType = "CAT") }));
            Assert.True(Changed(new[] { before }, new[] { After(p => p.EnablePdfPrinter = false) }));
            Assert.True(Changed(new[] { before }, new[] { After(p => p.RegisterForFileType = ".pdf") }));
            // added or removed: a change only when the printer is enabled or registers a file type
            Assert.True(Changed(new PrinterSetting[0], new[] { before }));
            Assert.True(Changed(new[] { before }, new PrinterSetting[0]));
            var disabled = new PrinterSetting { Name = "Other", EnablePdfPrinter = false };
            // An unchanged copy plus a disabled printer with no file type adds nothing that
            // counts.
            Assert.False(Changed(new[] { before }, new[] { After(p => { }), disabled }));
        }

        [Fact]
        public void ClawPdfCleanupAfterPrinterSyncPassesOverAUserWithoutClawPdfKeys()
        {
            // A user profile (HKEY_USERS, Mono's registry) the clawPDF keys were never created for, e.g. a user added later
            const string sid = "S-1-5-21-7-7-7-1001";
            // The key is created empty, so the user has none of the clawPDF keys; the handle is
            // not needed and is disposed at once.
            Microsoft.Win32.Registry.Users.CreateSubKey(sid).Dispose();
            try
            {
                // The test passes when no exception comes out. Reflection wraps any thrown
                // exception in a TargetInvocationException, which fails the test.
                typeof(PrinoVan.Service.PrinterManager.ClawPdfPrinterManager)
                    .GetMethod("CleanupPrintersAndProfilesKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                // Removed in finally so the registry store does not keep this user for later runs.
                Microsoft.Win32.Registry.Users.DeleteSubKeyTree(sid);
            }
        }

        /// <summary>
        /// The settings window's view model as its constructor leaves it, but built without the constructor (which asks WMI
        /// and the service manager, neither of which runs under Mono): its lists filled by its own ReloadConfigurations.
        /// </summary>
        private static SettingsWindowViewModel NewSettingsWindowViewModel()
        {
            // GetUninitializedObject skips every constructor and field initializer. The base
            // constructor and the SourceList fields are therefore supplied by hand below.
            var vm = (SettingsWindowViewModel)FormatterServices.GetUninitializedObject(typeof(SettingsWindowViewModel));
            // Takes the first non-public instance constructor and passes null for its single
            // parameter. A second such constructor, or a different parameter list, would break
            // this.
            typeof(ReactiveValidationObject<SettingsWindowViewModel>).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
                .Invoke(vm, new object[] { null });
            foreach (var field in typeof(SettingsWindowViewModel).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                         .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(SourceList<>)))
            {
                // Each SourceList field gets a fresh empty list, since its initializer never ran.
                field.SetValue(vm, Activator.CreateInstance(field.FieldType, new object[] { null }));
            }
            vm.ReloadConfigurations();
            return vm;
        }

        [Fact]
        public void DidSettingsChangeSeesEditsOfEveryListAndCheckboxButNotRuntimeState()
        {
            // Everything is put in place before the view model is built, because
            // ReloadConfigurations copies from these sources.
            Setting<UploadSetting>.Instances.Add(new UploadSetting { SourcePath = @"C:\in", InterfaceToken = "up" });
            Setting<DownloadSetting>.Instances.Add(new DownloadSetting { Url = "127.0.0.1", Username = "u", BasePath = @"C:\out", ArchiveAfterTimeSpan = TimeSpan.FromDays(30) });
            Setting<PrinterSetting>.Instances.Add(new PrinterSetting { Name = "CAT PDF", InterfaceToken = "print" });
            Setting<ServerArchiveSetting>.Instances.Add(new ServerArchiveSetting { TargetPath = @"C:\archive" });
            _config.Instance.HandlePrinterChangesOnSave = true;
            _config.Instance.SpoolListenerConfigs.Add(new SpoolListenerConfig("Printer", "spool"));
            _config.Instance.TcpPrinterConfigs.Add(new RawTcpPrinterConfig { IncomingPort = 9100, InterfaceToken = "tcp" });

            var vm = NewSettingsWindowViewModel();
            Assert.True(vm.HandlePrinterChangesOnSave);
            Assert.Equal(TimeSpan.FromDays(30), vm.DownloadSettings.Items.Single().ArchiveAfterTimeSpan);
            // A freshly loaded window is the baseline and shows no change.
            Assert.False(vm.DidSettingsChange());

            // runtime state of a download and an empty string made blank are no change
            vm.DownloadSettings.Items.Single().CurrentOldest = DateTime.Now;
            vm.UploadSettings.Items.Single().WindowsFilePattern = " ";
            Assert.False(vm.DidSettingsChange());

            // Reloading after each edit resets the baseline, so every later edit is checked on its
            // own.
            void AssertChangedThenReload(Action change)
            {
                change();
                Assert.True(vm.DidSettingsChange());
                vm.ReloadConfigurations(); // what "don't save" on closing does
                Assert.False(vm.DidSettingsChange());
            }
            AssertChangedThenReload(() => vm.UploadSettings.Items.Single().SourcePath = @"C:\IN"); // case counts
            AssertChangedThenReload(() => vm.DownloadSettings.Items.Single().Password = "secret"); // ignored by JSON, still a change
            AssertChangedThenReload(() => vm.PrinterSettings.Items.Single().RelayPrinter = "Office");
            AssertChangedThenReload(() => vm.ServerArchiveSettings.RemoveAt(0));
            AssertChangedThenReload(() => vm.UploadSettings.Add(new UploadSetting()));
            AssertChangedThenReload(() => vm.HandlePrinterChangesOnSave = false);
            AssertChangedThenReload(() => vm.EnableDebugMode = true);
            AssertChangedThenReload(() => vm.SpoolListenerConfigs.Items.Single().InterfaceToken = "other");
            AssertChangedThenReload(() => vm.TcpPrinterConfigs.Items.Single().TcpPrinterConfig = new RawTcpPrinterConfig { IncomingPort = 9101, InterfaceToken = "tcp" });
            AssertChangedThenReload(() => vm.ServerSchemeHost = "https://127.0.0.1");
        }

        [Fact]
        public void SettingsAndConfigurationComeBackFromTheJsonTheyAreSavedAs()
        {
            // Setting<T>.SaveSettings / LoadSettings and Configuration.SaveSettings / LoadSettings write and read exactly this
            // JSON; the file calls around it set ACLs, which Mono does not have.
            T RoundTrip<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Formatting.Indented));

            var upload = RoundTrip(new[] { new UploadSetting { SourcePath = @"C:\in", ProcessedTargetPath = @"C:\done", InterfaceToken = "up",
                DataExtractor = "BMWAIR", UseFileSystemWatcher = true, UploadDelay = 7, DontMoveFiles = true } }).Single();
            Assert.Equal((@"C:\in", @"C:\done", "up", "BMWAIR", true, 7, true),
                (upload.SourcePath, upload.ProcessedTargetPath, upload.InterfaceToken, upload.DataExtractor, upload.UseFileSystemWatcher, upload.UploadDelay, upload.DontMoveFiles));

            // The display name comes back as Model holding only the part in parentheses: "Invoice
            // (account.move)" gives "account.move".
            var download = RoundTrip(new[] { new DownloadSetting { Url = "127.0.0.1", ServerDB = "db", Username = "u", FullModelName = "Invoice (account.move)",
                BasePath = @"C:\out", ArchiveAfterTimeSpan = TimeSpan.FromDays(30), SaveModelData = true } }).Single();
            Assert.Equal(("127.0.0.1", "db", "u", "account.move", @"C:\out", TimeSpan.FromDays(30), true),
                (download.Url, download.ServerDB, download.Username, download.Model, download.BasePath, download.ArchiveAfterTimeSpan, download.SaveModelData));

            // A file type without a dot comes back with one: "cat" gives ".cat".
            var printer = RoundTrip(new[] { new PrinterSetting { Name = "CAT PDF", InterfaceToken = "print", RelayPrinter = "Office", RegisterForFileType = "cat", EnablePdfPrinter = false } }).Single();
            Assert.Equal(("CAT PDF", "print", "Office", ".cat", false), (printer.Name, printer.InterfaceToken, printer.RelayPrinter, printer.RegisterForFileType, printer.EnablePdfPrinter));

            var archive = RoundTrip(new[] { new ServerArchiveSetting { InterfaceToken = "arch", TargetPath = @"C:\archive", DailyExecutionTime = new TimeSpan(18, 30, 0) } }).Single();
            Assert.Equal(("arch", @"C:\archive", new TimeSpan(18, 30, 0)), (archive.InterfaceToken, archive.TargetPath, archive.DailyExecutionTime));

            // the download dialog's suggestions file (CommonlyUsedSuggestions) keeps each credential's usage count
            var credential = RoundTrip(new PrinoVan.Utils.CredentialSuggestions(3, PrinoVan.Utils.PasswordUtils.EncryptPassword("pw")));
            Assert.Equal((3, "pw"), (credential.Usage, credential.Password));

            // All three flags are true, so a single conjunction covers them after loading.
            var configuration = new Configuration { HandlePrinterChangesOnSave = true, EnableChromePdfExtension = true, EnableDebugMode = true };
            configuration.SpoolListenerConfigs.Add(new SpoolListenerConfig("Printer", "spool"));
            var loaded = RoundTrip(configuration);
            Assert.True(loaded.HandlePrinterChangesOnSave && loaded.EnableChromePdfExtension && loaded.EnableDebugMode);
            Assert.Equal(("Printer", "spool"), (loaded.SpoolListenerConfigs.Single().PrinterName, loaded.SpoolListenerConfigs.Single().InterfaceToken));
        }

        [Fact]
        public void NewSystemConfigurationTakesServerAndProxyOverFromTheOldConfiguration()
        {
            // What SystemConfiguration.Load does with the file it read or created (the file itself lies in Mono's fixed /usr/share)
            var copySettings = typeof(SystemConfiguration).GetMethod("CopySettingsFromConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
#pragma warning disable CS0618 // the old places of these values, which Load moves over
            _config.Instance.ServerSchemeHost = "https://127.0.0.1";
            _config.Instance.ProxyUrl = "http://127.0.0.1:3128";
            _config.Instance.ProxyUser = "user";
            _config.Instance.ProxyPassword = "encrypted";
#pragma warning restore CS0618

            var created = new SystemConfiguration();
            // true: the system configuration was just created, and server and proxy are all
            // copied.
            copySettings.Invoke(null, new object[] { created, true });
            Assert.Equal(("https://127.0.0.1", "http://127.0.0.1:3128", "user", "encrypted"),
                (created.ServerSchemeHost, created.ProxyUrl, created.ProxyUser, created.ProxyPassword));

            // an existing system configuration keeps its own proxy and takes only a missing server
            var existing = new SystemConfiguration();
            // false: an existing file takes only the missing server, and its empty proxy stays
            // null.
            copySettings.Invoke(null, new object[] { existing, false });
            Assert.Equal(("https://127.0.0.1", null), (existing.ServerSchemeHost, existing.ProxyUrl));
        }
    }
}
