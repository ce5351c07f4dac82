using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Service;
using PrinoVan.Service.ConfigurationDownloader;
using PrinoVan.Service.DownloadServiceHelper.API;
using PrinoVan.Service.DownloadServiceHelper.API.JsonRpc;
using PrinoVan.Service.ServerArchiveService;
using PrinoVan.Utils;
using Xunit;
using DownloadService = PrinoVan.Service.DownloadServiceHelper.BackgroundService;
using Field = PrinoVan.Service.DownloadServiceHelper.API.Models.Field;

namespace CATClient.Tests
{
    /// <summary>
    /// Each test replaces IoC providers with fakes. The fields below capture the previous providers
    /// when the instance is built, and Dispose puts them back, so no fake outlives its test.
    /// </summary>
    public class DownloadAndSchedulerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so no test sees another's files. Dispose deletes
        /// it with everything in it.
        /// </summary>
        readonly string _temp = Path.Combine(Path.GetTempPath(), "cat-i7-" + Guid.NewGuid().ToString("N"));
        readonly IAttachmentDownloaderClient _savedClient = IoC.AttachmentDownloaderClient;
        readonly IHttpClient _savedHttp = IoC.HttpClient;
        readonly IFileProvider _savedFiles = IoC.FileProvider;
        readonly IDirectoryProvider _savedDirectories = IoC.DirectoryProvider;
        readonly IConfigurationProvider<SystemConfiguration> _savedSystemConfiguration = IoC.SystemConfigurationProvider;
        readonly ISettingsProvider<DownloadSetting> _savedDownloadSettings = IoC.DownloadSettingsProvider;

        public DownloadAndSchedulerTests() => Directory.CreateDirectory(_temp);

        public void Dispose()
        {
            IoC.AttachmentDownloaderClient = _savedClient;
            IoC.HttpClient = _savedHttp;
            IoC.FileProvider = _savedFiles;
            IoC.DirectoryProvider = _savedDirectories;
            IoC.SystemConfigurationProvider = _savedSystemConfiguration;
            IoC.DownloadSettingsProvider = _savedDownloadSettings;
            Directory.Delete(_temp, true);
        }

        // ---- Download service: the connector against JSON-RPC answers as the server's API sends them ----

        const string SessionExpired = @"""error"":{""code"":100,""message"":""Odoo Session Expired"",""data"":{""name"":""odoo.http.SessionExpiredException"",""debug"":""Traceback ..."",""message"":""Session expired"",""arguments"":[""Session expired""],""context"":{}}}";
        /// <summary>
        /// Like SessionExpired, this is an error member in the form the server sends. Code 200 with
        /// AccessDenied is the login's answer to a wrong password.
        /// </summary>
        const string AccessDenied = @"""error"":{""code"":200,""message"":""Odoo Server Error"",""data"":{""name"":""odoo.exceptions.AccessDenied"",""debug"":""Traceback ..."",""message"":""Access Denied"",""arguments"":[""Access Denied""],""context"":{}}}";

        /// <summary>Answers each JSON-RPC call by its model (or URL for the login) like the server, echoing the request id.</summary>
        sealed class JsonRpcServerAnswers : IAttachmentDownloaderClient
        {
            /// <summary>
            /// Keyed by the model of the call, or by the URL params for the login. Each value is
            /// only the result or error member, and Send wraps it in the jsonrpc envelope. The
            /// fields span integer, char, datetime, many2one, html and many2many, the forms the XML
            /// asserts below check.
            /// </summary>
            public readonly Dictionary<string, string> Answers = new Dictionary<string, string>
            {
                ["web/session/authenticate"] = @"""result"":{""uid"":2,""db"":""db"",""username"":""admin""}",
                ["ir.model"] = @"""result"":[{""id"":345}]",
                ["ir.model.fields"] = @"""result"":[{""id"":1,""name"":""id"",""ttype"":""integer"",""relation"":false},
                    {""id"":2,""name"":""display_name"",""ttype"":""char"",""relation"":false},
                    {""id"":3,""name"":""create_date"",""ttype"":""datetime"",""relation"":false},
                    {""id"":4,""name"":""write_date"",""ttype"":""datetime"",""relation"":false},
                    {""id"":5,""name"":""partner_id"",""ttype"":""many2one"",""relation"":""res.partner""},
                    {""id"":6,""name"":""user_id"",""ttype"":""many2one"",""relation"":""res.users""},
                    {""id"":7,""name"":""note"",""ttype"":""html"",""relation"":false},
                    {""id"":8,""name"":""tag_ids"",""ttype"":""many2many"",""relation"":""crm.tag""}]",
                ["sale.order"] = @"""result"":[{""id"":7,""display_name"":""S00007"",""create_date"":""2024-03-15 09:00:00"",
                    ""write_date"":""2024-03-15 10:30:00"",""partner_id"":[5,""Acme & Co""],""user_id"":false,""note"":""<p>Call back</p>"",""tag_ids"":[3,4]}]",
                ["ir.attachment"] = @"""result"":[{""id"":11,""name"":""offer.pdf"",""create_date"":""2024-03-15 09:05:00"",
                    ""write_date"":""2024-03-15 10:00:00"",""res_name"":""S00007"",""file_size"":13,""res_id"":7}]",
            };
            /// <summary>
            /// "%PDF-1.4 test" is 13 ASCII bytes, which matches file_size 13 of attachment 11. The
            /// second connector run relies on that size to skip the download.
            /// </summary>
            public readonly Dictionary<long, string> Base64Contents = new Dictionary<long, string> { [11] = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 test")) };
            public readonly List<string> Calls = new List<string>();
            public readonly List<string> Downloads = new List<string>();

            public Task<JsonRpcResponse<T>> Send<T>(JsonRpcRequest request, string url, Cookie cookie = null,
                CancellationToken cancellationToken = default, bool throwOnException = true)
            {
                // Model calls carry params.model; the login has none and is keyed by its URL
                // params. A key with no answer throws KeyNotFoundException, so an unexpected call
                // fails the test.
                string key = (string)JObject.FromObject(request)["params"]["model"] ?? request.UrlParams;
                Calls.Add(key);
                var response = JsonConvert.DeserializeObject<JsonRpcResponse<T>>(
                    $@"{{""jsonrpc"":""2.0"",""id"":""{request.Id}"",{Answers[key]}}}");
                // An error throws only when the caller asks for that; otherwise it comes back in
                // the response.
                if (response.Error != null && throwOnException) throw response.Error;
                // Only successful answers carry a cookie. It is the one sent in, so a kept session
                // stays, or a new session s1 after a login without one.
                if (response.Error == null) response.Cookie = cookie ?? new Cookie("session_id", "s1");
                return Task.FromResult(response);
            }

            public async Task<JsonRpcResponse<T>> SendAndRemoveInvalidField<T>(Func<JsonRpcRequest> createRequest, List<Field> fields,
                string fieldNameQuote1, string fieldNameQuote2, string url, Cookie cookie = null, CancellationToken cancellationToken = default)
            {
                // This never throws and never retries: an error answer gives null rather than
                // dropping a field.
                var response = await Send<T>(createRequest(), url, cookie, cancellationToken, false);
                return response.IsError ? null : response;
            }

            public Task<(bool Successful, Stream Stream, HttpResponseMessage ResponseMessage)> TryGetStream(string url, string urlParams,
                long attachmentId, CancellationToken cancellationToken = default)
            {
                Downloads.Add($"{url}/{urlParams}/{attachmentId}");
                // No HttpResponseMessage is given, and an id without content throws
                // KeyNotFoundException.
                return Task.FromResult<(bool, Stream, HttpResponseMessage)>((true, new MemoryStream(Convert.FromBase64String(Base64Contents[attachmentId])), null));
            }
        }

        /// <summary>
        /// Send ignores the request's filters, so the fixed 2024 records come back whatever
        /// DownloadOldest is.
        /// </summary>
        DownloadSetting NewDownloadSetting() => new DownloadSetting
        {
            Url = "odoo.test", ServerDB = "db", Username = "admin", Password = "secret", FullModelName = "Sales Order (sale.order)",
            BasePath = _temp, SaveModelData = true, DownloadOldest = DateTime.Now.AddDays(-3),
        };

        [Fact]
        public async Task ConnectorWritesTheRecordsAttachmentsAndModelDataIntoTheBasePath()
        {
            var server = new JsonRpcServerAnswers();
            IoC.AttachmentDownloaderClient = server;
            var setting = NewDownloadSetting();

            var newest = await Connector.DownloadDataAndAttachments(setting, CancellationToken.None);

            Assert.Equal("s1", setting.Cookie.Value);
            // CurrentOldest is kept in UTC.
            Assert.Equal(setting.DownloadOldest.ToUniversalTime(), setting.CurrentOldest);
            Assert.InRange(newest, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // This is the order the connector asks in: login, model id, its fields, the records,
            // then their attachments.
            Assert.Equal(new[] { "web/session/authenticate", "ir.model", "ir.model.fields", "sale.order", "ir.attachment" }, server.Calls);
            Assert.Equal(new[] { "https://odoo.test/web/content/11" }, server.Downloads);

            // Files go under year, month and the record's display name: 2024/03/S00007.
            string folder = Path.Combine(_temp, "2024", "03", "S00007");
            Assert.Equal("%PDF-1.4 test", File.ReadAllText(Path.Combine(folder, "offer.pdf")));
            // write_date is read as UTC, so 10:00 UTC appears here in local time.
            Assert.Equal(new DateTime(2024, 3, 15, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), File.GetLastWriteTime(Path.Combine(folder, "offer.pdf")));
            string xml = File.ReadAllText(Path.Combine(folder, "S00007.xml"));
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><sale.order id=\"7\">", xml);
            // A many2one becomes its id attribute with its name as escaped text, and a false one
            // gives id 0 and no text. html is written as escaped text, and a many2many as
            // comma-joined ids.
            Assert.Contains("<partner_id id=\"5\">Acme &amp; Co</partner_id>", xml);
            Assert.Contains("<user_id id=\"0\"></user_id>", xml);
            Assert.Contains("<note>&lt;p&gt;Call back&lt;/p&gt;</note>", xml);
            Assert.Contains("<tag_ids>3,4</tag_ids>", xml);

            // Next run: the session is kept (no new login) and an attachment already on disk with its size is not fetched again
            server.Calls.Clear();
            await Connector.DownloadDataAndAttachments(setting, CancellationToken.None);
            Assert.DoesNotContain("web/session/authenticate", server.Calls);
            // Downloads was not cleared, so a single entry means the second run fetched nothing.
            Assert.Single(server.Downloads);
        }

        [Fact]
        public async Task ErrorAnswersRaiseJsonRpcExceptionWithTheirCode()
        {
            var server = new JsonRpcServerAnswers();
            IoC.AttachmentDownloaderClient = server;

            // An expired session (code 100, which the background service answers by logging in again)
            server.Answers["ir.model"] = SessionExpired;
            var setting = NewDownloadSetting();
            // With a session given, no login is sent, so the first call, ir.model, meets the
            // expired session.
            setting.Cookie = new Cookie("session_id", "old");
            var e = await Assert.ThrowsAsync<JsonRpcException>(() => Connector.DownloadDataAndAttachments(setting, CancellationToken.None));
            Assert.Equal(100, e.Code);
            Assert.Equal("Odoo Session Expired", e.Message);
            Assert.Equal("odoo.http.SessionExpiredException", e.ExceptionData.Name);
            // The failure comes before anything is written.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_temp));

            // A wrong password: the download throws, the login check of the settings screen says no and keeps no session
            server.Answers["web/session/authenticate"] = AccessDenied;
            // A new setting has no cookie, so the login is sent and meets AccessDenied.
            setting = NewDownloadSetting();
            e = await Assert.ThrowsAsync<JsonRpcException>(() => Connector.DownloadDataAndAttachments(setting, CancellationToken.None));
            Assert.Equal(200, e.Code);
            Assert.Equal("Access Denied", e.ExceptionData.Message);
            Assert.False(await Connector.TryLogin(setting));
            Assert.Null(setting.Cookie);
        }

        [Fact]
        public void InvalidFieldErrorsRemoveTheNamedFieldOrEndTheRetries()
        {
            // This private static method is reached by reflection. Renaming it or changing its
            // parameters fails here only at run time.
            var remove = typeof(AttachmentDownloaderClient).GetMethod("RemoveInvalidField", BindingFlags.NonPublic | BindingFlags.Static);
            var fields = new List<Field> { new Field("id", "integer", null), new Field("x_note", "char", null) };
            bool Remove(string message, string quote1, string quote2) => (bool)remove.Invoke(null, new object[] { fields, message, quote1, quote2 });

            // The result is true when the message names a field between the two quotes and that
            // field was removed. The same message again finds no such field and gives false, which
            // ends the retries. A message the quotes don't match also gives false.
            Assert.True(Remove("Invalid field 'x_note' on model 'sale.order'", "'", "'"));
            Assert.Equal(new[] { "id" }, fields.Select(x => x.Name));
            Assert.False(Remove("Invalid field 'x_note' on model 'sale.order'", "'", "'"));
            Assert.False(Remove("Invalid field x_note on model sale.order", "\n- ", " "));
        }

        /// <summary>A server that fails, or whose answers never come before the request is cancelled; it also holds the download settings.</summary>
        sealed class UnansweringServer : IAttachmentDownloaderClient, ISettingsProvider<DownloadSetting>
        {
            /// <summary>
            /// Completes on the first call, so the test knows the service has reached the server.
            /// </summary>
            public readonly TaskCompletionSource<bool> Asked = new TaskCompletionSource<bool>();
            public Exception Failure;
            public SourceList<DownloadSetting> Instances { get; } = new SourceList<DownloadSetting>();

            public async Task<JsonRpcResponse<T>> Send<T>(JsonRpcRequest request, string url, Cookie cookie = null,
                CancellationToken cancellationToken = default, bool throwOnException = true)
            {
                Asked.TrySetResult(true);
                if (Failure != null) throw Failure;
                // Only cancellation ends this wait, so Stop has to cancel the request in flight.
                await Task.Delay(Timeout.Infinite, cancellationToken);
                return null;
            }

            public Task<JsonRpcResponse<T>> SendAndRemoveInvalidField<T>(Func<JsonRpcRequest> createRequest, List<Field> fields,
                string fieldNameQuote1, string fieldNameQuote2, string url, Cookie cookie = null, CancellationToken cancellationToken = default) =>
                throw new NotSupportedException();

            public Task<(bool Successful, Stream Stream, HttpResponseMessage ResponseMessage)> TryGetStream(string url, string urlParams,
                long attachmentId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task BackgroundDownloadKeepsRunningUntilStoppedAndStopsDuringADownload(bool serverUnreachable)
        {
            // Covers both a request that hangs and one that fails at once; after the failure the
            // service must still be running.
            var server = new UnansweringServer { Failure = serverUnreachable ? new HttpRequestException("No such host is known") : null };
            var setting = NewDownloadSetting();
            setting.Cookie = new Cookie("session_id", "s1");
            server.Instances.Add(setting);
            IoC.AttachmentDownloaderClient = server;
            IoC.DownloadSettingsProvider = server;

            DownloadService.Start(false);
            await server.Asked.Task;
            // Gives a failure time to end the service, if it would.
            await Task.Delay(100);
            Assert.True(DownloadService.IsRunning);

            var stop = DownloadService.Stop();
            // Stop must finish within 5 seconds while the request is still unanswered.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
            Assert.False(DownloadService.IsRunning);
        }

        // ---- Configuration download with the config token ----

        /// <summary>The real file system, with the program data folder moved into the test's folder.</summary>
        sealed class RedirectedFileSystem : IFileProvider, IDirectoryProvider
        {
            /// <summary>
            /// Paths under the program data folder are mapped into the test folder; all others pass
            /// through to the real file system.
            /// </summary>
            readonly string _programData = MiscUtils.GetConfigPathProgramData(), _folder;
            public RedirectedFileSystem(string folder) => _folder = folder;
            string P(string path) => path.StartsWith(_programData) ? _folder + path.Substring(_programData.Length) : path;

            public bool Exists(string path) => File.Exists(P(path));
            public void WriteAllText(string path, string contents) => File.WriteAllText(P(path), contents);
            public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(P(path), bytes);
            public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(P(path));
            public void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => File.SetLastWriteTimeUtc(P(path), lastWriteTimeUtc);
            public void Delete(string path) => File.Delete(P(path));
            public void Move(string sourceFileName, string destFileName) => File.Move(P(sourceFileName), P(destFileName));
            /// <summary>
            /// Access rights are left alone in the test folder.
            /// </summary>
            public void GiveEveryoneFullAccessToFile(string path) { }
            bool IDirectoryProvider.Exists(string path) => Directory.Exists(P(path));
            public void CreateDirectory(string path) => Directory.CreateDirectory(P(path));
            public void Delete(string path, bool recursive) => Directory.Delete(P(path), recursive);
            public IEnumerable<string> EnumerateFiles(string path) => Directory.EnumerateFiles(P(path));
        }

        /// <summary>
        /// Size 25 is the length of the content below: 24 characters of JSON and a newline. The
        /// file url is relative to ServerSchemeHost.
        /// </summary>
        static string ConfigurationList(string version, string modified, string hash) =>
            $@"{{""version"":""{version}"",""files"":[{{""id"":3,""name"":""Configuration.json"",""size"":25,""modified"":""{modified}"",
                ""hash"":""{hash}"",""url"":""/autoupdate/client/config/tok123/file/3""}}]}}";

        [Fact]
        public async Task ConfigurationDownloaderWritesTheListedFilesOnlyWhenTheConfigurationChanged()
        {
            using var server = new LoopbackHttpServer();
            IoC.HttpClient = new PrinoVan.IoCHelper.Providers.HttpClient();
            IoC.SystemConfigurationProvider = new MemoryProvider<SystemConfiguration>(
                new SystemConfiguration { ServerSchemeHost = server.BaseUrl.TrimEnd('/'), ConfigToken = "tok123" });
            var files = new RedirectedFileSystem(_temp);
            IoC.FileProvider = files;
            IoC.DirectoryProvider = files;
            const string content = "{\"EnableDebugMode\":true}\n";
            // This is the SHA-1 of the UTF-8 bytes as upper-case hex without dashes. The first
            // list sends it in lower case and the last in upper case, and both are accepted.
            string hash = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            server.Answers["/autoupdate/client/config/tok123/list"] = ConfigurationList("7", "2024-05-01T10:00:00Z", hash.ToLowerInvariant());
            server.Answers["/autoupdate/client/config/tok123/file/3"] = content;
            // The version file lives in the Internal folder of program data, mapped here into the
            // test folder.
            string local = Path.Combine(_temp, "Configuration.json"), version = Path.Combine(_temp, "Internal", "configurationVersion.txt");

            await ConfigurationDownloaderClient.CheckAndDownloadConfigurations();

            Assert.Equal(content, File.ReadAllText(local));
            // The written file takes the listed modified time.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(local));
            Assert.Equal("7", File.ReadAllText(version));
            // The temporary download folder is gone when the check ends.
            Assert.False(Directory.Exists(Path.Combine(_temp, "Temp", "cat-client-temp-configs")));

            // Same configuration again: only the list is asked for, nothing is written
            File.WriteAllText(local, "kept");
            // Content and write time now differ from the list, but with version 7 unchanged the
            // file is still not fetched.
            File.SetLastWriteTimeUtc(local, new DateTime(2024, 5, 1, 10, 0, 3, DateTimeKind.Utc));
            await ConfigurationDownloaderClient.CheckAndDownloadConfigurations();
            Assert.Equal("kept", File.ReadAllText(local));
            // Across both runs the file was asked for only once.
            Assert.Single(server.Requests, "/autoupdate/client/config/tok123/file/3");

            // A newer configuration whose file does not match its hash: nothing is replaced, the version stays
            server.Answers["/autoupdate/client/config/tok123/list"] = ConfigurationList("8", "2024-06-01T10:00:00Z", "00");
            await Assert.ThrowsAnyAsync<Exception>(ConfigurationDownloaderClient.CheckAndDownloadConfigurations);
            Assert.Equal("kept", File.ReadAllText(local));
            Assert.Equal("7", File.ReadAllText(version));

            // A newer configuration: its changed file is written
            server.Answers["/autoupdate/client/config/tok123/list"] = ConfigurationList("8", "2024-06-01T10:00:00Z", hash);
            await ConfigurationDownloaderClient.CheckAndDownloadConfigurations();
            Assert.Equal(content, File.ReadAllText(local));
            Assert.Equal("8", File.ReadAllText(version));
        }

        // ---- Archives: processed files are nested by their write time, and only then ----

        [Fact]
        public async Task ArchiveCheckNestsProcessedFilesOnlyForSettingsThatNestAndEndsWithTheMoves()
        {
            var flat = Directory.CreateDirectory(Path.Combine(_temp, "flat")).FullName;
            var nested = Directory.CreateDirectory(Path.Combine(_temp, "nested")).FullName;
            File.WriteAllText(Path.Combine(flat, "a.pdf"), "a");
            File.WriteAllText(Path.Combine(nested, "b.pdf"), "b");
            // The write time is midnight on 2024-05-10, so the nested file goes to 2024/05.
            File.SetLastWriteTime(Path.Combine(nested, "b.pdf"), new DateTime(2024, 5, 10));
            var settings = new DynamicData.SourceList<UploadSetting>();
            // One setting nests and one doesn't; a.pdf in the flat target must stay where it is.
            settings.Edit(list => list.AddRange(new[] { new UploadSetting { ProcessedTargetPath = flat, NestWithWriteTimestamp = false }, new UploadSetting { ProcessedTargetPath = nested, NestWithWriteTimestamp = true } }));

            await PrinoVan.Service.BackgroundTasks.GeneralBackgroundTasks.CheckArchives(settings);

            Assert.Equal(new[] { "a.pdf" }, Directory.GetFiles(flat).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(nested, "2024", "05", "b.pdf")));
        }

        // ---- Server archive: which settings and files are due ----

        [Fact]
        public void ServerArchiveIsDueOnceADayAfterItsTimeWithTheFilesWrittenSinceItsLastRun()
        {
            var now = new DateTime(2024, 5, 10, 8, 0, 0);
            // The archive runs at 02:00 each day and is checked here at 08:00 on 2024-05-10.
            var setting = new ServerArchiveSetting { TargetPath = _temp, DailyExecutionTime = TimeSpan.FromHours(2) };

            // It is due when never run, or when the last run came before today's 02:00 and now is
            // at or past it. A run at 01:59 leaves it due, one at 02:00 does not. Yesterday's
            // 03:00 run leaves it not due at 01:00 but due at 02:00.
            setting.LastExecution = default;
            Assert.True(ServerArchiver.IsDue(setting, now));
            setting.LastExecution = new DateTime(2024, 5, 10, 1, 59, 0);
            Assert.True(ServerArchiver.IsDue(setting, now));
            setting.LastExecution = new DateTime(2024, 5, 10, 2, 0, 0);
            Assert.False(ServerArchiver.IsDue(setting, now));
            setting.LastExecution = new DateTime(2024, 5, 9, 3, 0, 0);
            Assert.False(ServerArchiver.IsDue(setting, new DateTime(2024, 5, 10, 1, 0, 0)));
            Assert.True(ServerArchiver.IsDue(setting, new DateTime(2024, 5, 10, 2, 0, 0)));

            // Due files were written after the last run, not at it, and not after now. sub/b.pdf
            // shows that subfolders are searched and that Name has no folder. old.pdf,
            // at-last-run.pdf and later.pdf are left out.
            setting.LastExecution = new DateTime(2024, 5, 9, 8, 0, 0);
            Directory.CreateDirectory(Path.Combine(_temp, "sub"));
            foreach (var (name, written) in new[] { ("old.pdf", now.AddDays(-2)), ("at-last-run.pdf", setting.LastExecution),
                         ("sub/b.pdf", now.AddHours(-1)), ("a.pdf", now.AddHours(-5)), ("later.pdf", now.AddMinutes(1)) })
            {
                File.WriteAllText(Path.Combine(_temp, name), name);
                File.SetLastWriteTime(Path.Combine(_temp, name), written);
            }

            Assert.Equal(new[] { "a.pdf", "b.pdf" }, ServerArchiver.GetDueFiles(setting, now).Select(x => x.Name));
        }
    }
}
