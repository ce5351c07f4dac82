using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoUpdater.Net;
using AutoUpdater.Net.Model;
using Xunit;

namespace CATClient.Tests
{
    public class UpdaterTests
    {
        static readonly string InstalledExe = typeof(Updater).Assembly.Location;
        static readonly Version InstalledVersion = typeof(Updater).Assembly.GetName().Version;

        static string AppCast(Version version) =>
            $"<item><title>CAT Client</title><version>{version}</version>" +
            "<url>http://127.0.0.1:1/setup.exe</url><url64>http://127.0.0.1:1/setup64.exe</url64></item>";

        /// <summary>
        /// Passing this assembly's path makes the updater compare against InstalledVersion.
        /// </summary>
        static Updater NewUpdater(LoopbackHttpServer server, Func<bool, Task<bool>> updateAvailableAction = null) =>
            new Updater(server.BaseUrl + "appcast.xml", "/VERYSILENT", checkIsWritable: false,
                updateAvailableAction: updateAvailableAction, applicationExePath: InstalledExe);

        [Fact]
        public void NewerVersionInAppCastIsAnUpdateWithItsDownloadUrl()
        {
            using var server = new LoopbackHttpServer();
            var newer = new Version(InstalledVersion.Major + 1, 0, 0, 0);
            server.Answers["/appcast.xml"] = AppCast(newer);

            var info = NewUpdater(server).CheckUpdate();

            Assert.True(info.IsUpdateAvailable);
            Assert.Equal(newer, info.CurrentVersion);
            Assert.Equal(InstalledVersion, info.InstalledVersion);
            // A 64-bit process takes the url64 entry.
            Assert.Equal(Environment.Is64BitProcess ? "http://127.0.0.1:1/setup64.exe" : "http://127.0.0.1:1/setup.exe",
                info.DownloadURL.ToString());
        }

        [Fact]
        public void SameVersionIsNoUpdate()
        {
            using var server = new LoopbackHttpServer();
            server.Answers["/appcast.xml"] = AppCast(InstalledVersion);
            Assert.False(NewUpdater(server).CheckUpdate().IsUpdateAvailable);
        }

        [Fact]
        public async Task DeclinedUpdateDownloadsNothing()
        {
            using var server = new LoopbackHttpServer();
            server.Answers["/appcast.xml"] = AppCast(new Version(InstalledVersion.Major + 1, 0)).Replace("127.0.0.1:1/", server.BaseUrl.Substring(7));
            bool? offered = null;

            bool installed = await NewUpdater(server, available => { offered = available; return Task.FromResult(false); })
                .CheckAndInstallUpdate();

            Assert.False(installed);
            Assert.True(offered);
            // Only the appcast request shows that declining through the callback stopped before
            // any download.
            Assert.Equal(new[] { "/appcast.xml" }, server.Requests.ToArray());
        }

        [Fact]
        public async Task EachDownloadEndsWithItsOwnResultAndAnInstallerThatCannotStartFailsIt()
        {
            using var server = new LoopbackHttpServer();
            // A unique name keeps each run's files in the temp folder apart, and the finally block
            // deletes them.
            var installer = $"setup-{Guid.NewGuid():N}.exe";
            server.Answers["/" + installer] = "not an installer";
            var updater = NewUpdater(server);
            Task Download(string file) => updater.DownloadUpdate(new UpdateInfo { DownloadURL = new Uri(server.BaseUrl + file) });

            try
            {
                await Assert.ThrowsAsync<WebException>(() => Download("missing-" + installer));
                var second = Download(installer);
                // The 10-second delay bounds the wait, so a second download left hanging after the
                // first one failed shows up as a failed test rather than a stuck one.
                Assert.Same(second, await Task.WhenAny(second, Task.Delay(10000)));
                // The served file is plain text, so starting it as a process throws.
                await Assert.ThrowsAsync<Win32Exception>(() => second);
            }
            finally
            {
                foreach (var file in new[] { installer, "missing-" + installer })
                    File.Delete(Path.Combine(Path.GetTempPath(), file));
            }
        }
    }
}
