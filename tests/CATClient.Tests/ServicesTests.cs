using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrinoVan.DataExtractor;
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Model.TcpPrinterConfig;
using PrinoVan.Service;
using PrinoVan.Service.TcpPrinterService.Lpr;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Service.UploadServiceHelper.Results;
using Xunit;

namespace CATClient.Tests
{
    /// <summary>
    /// Upload service (scan/move, data extractors), TCP printer service (LPR and raw) up to the file written for upload.
    /// The upload itself awaits App.SetupProxyTask, which cannot load under Mono: there the upload fails and the service keeps
    /// the file for a retry, with the interface token it would be uploaded with.
    /// </summary>
    public sealed class ServicesTests : IDisposable
    {
        /// <summary>
        /// These are fixed folders that the service itself writes to. Only files and folders the
        /// test created are removed.
        /// </summary>
        static readonly string TcpOutput = Path.Combine(Path.GetTempPath(), "cat-client-tcp-printer");
        static readonly string TcpFailed = Path.Combine(Path.GetTempPath(), "cat-client-tcp-printer-failed-uploads");
        // Written by the product under Mono's fixed CommonApplicationData (log folder, upload timestamps): removed if it is new.
        static readonly string ProgramDataRoot = Path.GetDirectoryName(PrinoVan.Utils.MiscUtils.GetConfigPathProgramData());

        readonly string _root = Path.Combine(Path.GetTempPath(), "cat-services-" + Guid.NewGuid().ToString("N"));
        readonly string _src, _done;
        readonly List<string> _tcpFiles = new List<string>();
        /// <summary>
        /// Existence is recorded per test instance, before any test runs, so Dispose deletes only
        /// what the test created.
        /// </summary>
        readonly bool _programDataExisted = Directory.Exists(ProgramDataRoot);
        readonly bool _tcpOutputExisted = Directory.Exists(TcpOutput), _tcpFailedExisted = Directory.Exists(TcpFailed);
        /// <summary>
        /// XDG_CONFIG_HOME is redirected under _root so that configuration written by the product
        /// stays in the test folder.
        /// </summary>
        readonly string _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// This is kept for Dispose, because UseTcpPrinterConfigs replaces the provider.
        /// </summary>
        readonly IConfigurationProvider<Configuration> _configurationProvider = IoC.ConfigurationProvider;

        public ServicesTests()
        {
            _src = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
            _done = Path.Combine(_root, "done");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
            IoC.ConfigurationProvider = _configurationProvider;
            Directory.Delete(_root, true);
            // Each TCP output file has a token file of the same name in the failed-uploads folder.
            foreach (var file in _tcpFiles.SelectMany(f => new[] { f, Path.Combine(TcpFailed, Path.GetFileName(f)) }))
                File.Delete(file);
            if (!_tcpOutputExisted && Directory.Exists(TcpOutput)) Directory.Delete(TcpOutput, true);
            if (!_tcpFailedExisted && Directory.Exists(TcpFailed)) Directory.Delete(TcpFailed, true);
            if (!_programDataExisted && Directory.Exists(ProgramDataRoot)) Directory.Delete(ProgramDataRoot, true);
        }

        string NewFile(string relativePath, DateTime writeTime, string content = "%PDF")
        {
            var path = Path.Combine(_src, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // The write time is set after writing, since writing the file updates it.
            File.SetLastWriteTime(path, writeTime);
            return path;
        }

        UploadSetting NewSetting(string dataExtractor) => new UploadSetting
        {
            InterfaceToken = "tok-upload", SourcePath = _src, ProcessedTargetPath = _done, WindowsFilePattern = "*.pdf", DataExtractor = dataExtractor,
        };

        // ---------- Upload service: scan / move ----------

        [Fact]
        public async Task FileScanUploadsMatchingFilesOldestFirstAndMovesThemNestedByWriteTimestamp()
        {
            NewFile("a.pdf", new DateTime(2022, 7, 1, 12, 0, 0));
            NewFile("b.pdf", new DateTime(2021, 3, 5, 12, 0, 0));
            // c.txt is the oldest file but does not match *.pdf, so it is never handed on.
            NewFile("c.txt", new DateTime(2020, 1, 1, 12, 0, 0));
            var handed = new List<string>();
            var service = DataExtractorFactory.GetScanMoveService(NewSetting("NONE"), (di, fi) =>
            {
                Assert.Equal(_src, di.FullName);
                handed.Add(fi.Name);
                return Task.FromResult(new FileProcessResult(true, false));
            });

            // Under Mono each run ends after one file (saving the last upload timestamp needs ACLs); a run on Windows takes all.
            for (var i = 0; i < 3; i++)
                Assert.False((await service.Run(CancellationToken.None, TimeSpan.Zero)).StopUploadOfThisConfiguration);

            Assert.Equal(new[] { "b.pdf", "a.pdf" }, handed);
            // Files are moved into done/<year>/<month> of their write time.
            Assert.True(File.Exists(Path.Combine(_done, "2021", "03", "b.pdf")));
            Assert.True(File.Exists(Path.Combine(_done, "2022", "07", "a.pdf")));
            Assert.Equal(new[] { "c.txt" }, Directory.GetFiles(_src).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ErrorResultStopsTheConfigurationAndFilesNotToMoveStay()
        {
            var older = NewFile("older.pdf", DateTime.Now.AddHours(-3));
            NewFile("newer.pdf", DateTime.Now.AddHours(-2));
            var handed = new List<string>();
            // Result (false, true) stops the run after the first, oldest file, and neither file is
            // moved.
            var stop = await new FileScanMoveService(NewSetting("NONE"), (di, fi) =>
            {
                handed.Add(fi.Name);
                return Task.FromResult(new FileProcessResult(false, true));
            }).Run(CancellationToken.None, TimeSpan.Zero);
            Assert.True(stop.StopUploadOfThisConfiguration);
            Assert.Equal(new[] { "older.pdf" }, handed);
            Assert.Equal(2, Directory.GetFiles(_src).Length);

            // Regex not matching: not handed on; ShouldMove false: not moved
            var setting = NewSetting("NONE");
            setting.FilePatternRegex = "newer";
            // The processor throws if called, which proves a file that does not match the regex is
            // never handed on.
            var result = await BackgroundService.HandleFile(new FileInfo(older), setting, (di, fi) => throw new InvalidOperationException(), CancellationToken.None);
            Assert.False(result.StopUploadOfThisConfiguration || result.IsFileAlreadyProcessed);
            setting.FilePatternRegex = null;
            await BackgroundService.HandleFile(new FileInfo(older), setting, (di, fi) => Task.FromResult(new FileProcessResult(false, false)), CancellationToken.None);
            Assert.True(File.Exists(older));

            // Files kept in place, new files found by timestamp: older than the last upload and written within the last minute are skipped
            setting.DontMoveFiles = true;
            setting.UseTimestampToFindNewFiles = true;
            setting.LastUploadTimestamp = DateTime.UtcNow.AddHours(-1);
            var handledNames = new List<string>();
            // Ages are in minutes. The last upload was 60 minutes ago: -120 is older than that,
            // and 0 falls within the last minute.
            foreach (var (name, age) in new[] { ("old.pdf", -120), ("due.pdf", -10), ("fresh.pdf", 0) })
            {
                var fi = new FileInfo(NewFile(name, DateTime.Now.AddMinutes(age)));
                var r = await BackgroundService.HandleFile(fi, setting, (di, f) => { handledNames.Add(f.Name); return Task.FromResult(new FileProcessResult(true, false)); }, CancellationToken.None);
                Assert.Equal(name != "due.pdf", r.IsFileAlreadyProcessed);
                // With DontMoveFiles the file stays, even once processed.
                Assert.True(fi.Exists);
            }
            Assert.Equal(new[] { "due.pdf" }, handledNames);
        }

        [Fact]
        public async Task FolderScanExtractsBmwAirDataAndMovesEachProcessedFolderNested()
        {
            var scan = NewFile(Path.Combine("job1", "sub", "scan.pdf"), DateTime.Now.AddHours(-1));
            NewFile(Path.Combine("job1", "index.xml"), DateTime.Now.AddHours(-1),
                "<order><orderNumber>4711</orderNumber><buNo>12-34</buNo><modelCode>X5</modelCode><vehicleIdentificationNumber>WBA123</vehicleIdentificationNumber></order>");
            // A dot folder, a Temp folder and a folder without a PDF must stay in the source.
            NewFile(Path.Combine(".state", "x.pdf"), DateTime.Now.AddHours(-1));
            NewFile(Path.Combine("Temp1", "x.pdf"), DateTime.Now.AddHours(-1));
            NewFile(Path.Combine("nopdf", "x.txt"), DateTime.Now.AddHours(-1));
            // This is set after the files are created, since creating them updates the folder's
            // time. It gives the target 2023/11.
            Directory.SetLastWriteTime(Path.Combine(_src, "job1"), new DateTime(2023, 11, 2));
            var extractor = DataExtractorFactory.GetDataExtractor("BMWAIR");
            var data = new Dictionary<string, Dictionary<string, object>>();

            var result = await DataExtractorFactory.GetScanMoveService(NewSetting("BMWAIR"), (di, fi) =>
            {
                data[fi.Name] = extractor.ExtractData(di, fi);
                return Task.FromResult(new FileProcessResult(true, false));
            }).Run(CancellationToken.None, TimeSpan.Zero);

            Assert.False(result.StopUploadOfThisConfiguration);
            Assert.Equal(new[] { "scan.pdf" }, data.Keys);
            var expected = new Dictionary<string, object>
            {
                ["work_order_ref"] = "4711", ["company_retailer_number"] = "12-34", ["vehicle_manufacturer_code"] = "", ["vehicle_model_code"] = "X5",
                ["vehicle_model_name"] = "", ["vehicle_color"] = "", ["vin"] = "WBA123",
            };
            Assert.Equal(expected.OrderBy(x => x.Key), data["scan.pdf"].OrderBy(x => x.Key));
            Assert.False(File.Exists(scan));
            var moved = Path.Combine(_done, "2023", "11", "job1");
            Assert.True(File.Exists(Path.Combine(moved, "sub", "scan.pdf")) && File.Exists(Path.Combine(moved, "index.xml")));
            Assert.Equal(new[] { ".state", "Temp1", "nopdf" }.OrderBy(x => x), Directory.GetDirectories(_src).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public async Task DataExtractorRules()
        {
            var file = new FileInfo(NewFile(Path.Combine("job", "scan.pdf"), DateTime.Now));
            var src = new DirectoryInfo(_src);
            Assert.Empty(DataExtractorFactory.GetDataExtractor("NONE").ExtractData(src, file));
            var bmwAir = DataExtractorFactory.GetDataExtractor("BMWAIR");
            // The job folder has no index.xml, so BMWAIR gives null.
            Assert.Null(bmwAir.ExtractData(src, file));

            // Incomplete data: neither uploaded nor moved, the configuration goes on
            var processFile = typeof(BackgroundService).GetMethod("ProcessFile", BindingFlags.Static | BindingFlags.NonPublic);
            var result = await (Task<FileProcessResult>)processFile.Invoke(null, new object[] { src, file, new Uri("http://127.0.0.1:1/upload"), bmwAir });
            Assert.False(result.ShouldMove || result.StopUploadOfThisConfiguration);

            Assert.Throws<ArgumentException>(() => DataExtractorFactory.GetDataExtractor("OTHER"));
            // An unknown extractor is refused before the null processor is ever used.
            Assert.Throws<ArgumentException>(() => DataExtractorFactory.GetScanMoveService(NewSetting("OTHER"), null));
        }

        [Fact]
        public async Task FolderScanModifiedTakesNoFileWrittenAfterOneStillInUse()
        {
            var inUse = NewFile("a.pdf", DateTime.Now.AddHours(-2));
            // a.pdf has the older write time but was read just now, so it counts as in use. b.pdf,
            // written after it, is held back as well.
            File.SetLastAccessTime(NewFile("b.pdf", DateTime.Now.AddHours(-1)), DateTime.Now.AddHours(-1));
            File.SetLastAccessTime(inUse, DateTime.Now);
            var handed = new List<string>();
            var service = new FolderScanModifiedService(_src, null, fi => { handed.Add(fi.Name); return Task.CompletedTask; }) { ChangeTime = DateTime.Now.AddHours(-3) };

            await service.Run(CancellationToken.None, TimeSpan.Zero);
            Assert.Empty(handed);
            // Once a.pdf is no longer in use, both files are taken in write-time order.
            File.SetLastAccessTime(inUse, DateTime.Now.AddHours(-1));
            await service.Run(CancellationToken.None, TimeSpan.Zero);
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, handed);
        }

        [Fact]
        public void FileEventOfARemovedWatcherIsIgnored()
        {
            var watcherCreated = typeof(BackgroundService).GetMethod("Watcher_Created", BindingFlags.Static | BindingFlags.NonPublic);
            using (var removed = new FileSystemWatcher(_src))
                watcherCreated.Invoke(null, new object[] { removed, new FileSystemEventArgs(WatcherChangeTypes.Created, _src, "late.pdf") });
        }

        // ---------- TCP printer service ----------

        TcpPrinterConfigBase UseTcpPrinterConfigs(params TcpPrinterConfigBase[] configs)
        {
            IoC.ConfigurationProvider = new MemoryProvider<Configuration>(new Configuration());
            IoC.ConfigurationProvider.Instance.TcpPrinterConfigs.AddRange(configs);
            Directory.CreateDirectory(TcpOutput); // as TcpPrinterService.OnStart does
            return configs[0];
        }

        /// <summary>A connected pair on a free loopback port: the test's client and the service's accepted end.</summary>
        static (TcpClient client, TcpClient incoming) Connect()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var incoming = listener.AcceptTcpClient();
            // Stopping the listener leaves the accepted pair connected.
            listener.Stop();
            // The timeout makes a missing acknowledgement fail the test instead of hanging it.
            client.ReceiveTimeout = 10000;
            return (client, incoming);
        }

        static int Send(NetworkStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            // An LPR acknowledgement is one byte, 0 when accepted; -1 means the connection was
            // closed.
            return stream.ReadByte();
        }

        /// <summary>
        /// An LPR line is a code byte, the operand and LF.
        /// </summary>
        static byte[] Line(byte code, string operand) => new[] { code }.Concat(Encoding.ASCII.GetBytes(operand + "\n")).ToArray();

        string[] NewTcpFiles(string[] before)
        {
            // Files already present before the test are excluded.
            var files = Directory.GetFiles(TcpOutput).Except(before).ToArray();
            _tcpFiles.AddRange(files);
            return files;
        }

        [Fact]
        public async Task LprJobIsReceivedAndWrittenForUploadWithItsQueuesToken()
        {
            // The token must come from the queue named lp1, not from the first config.
            UseTcpPrinterConfigs(new LprTcpPrinterConfig { QueueName = "other", InterfaceToken = "tok-other" },
                new LprTcpPrinterConfig { QueueName = "lp1", InterfaceToken = "tok-lp1" });
            var id = Guid.NewGuid().ToString("N");
            var name = $"Q1/Q2 report-{id}.pdf"; // a job name that a file name can't hold as it is
            var control = Encoding.ASCII.GetBytes($"Hclienthost\nPuser\nJjob\nN{name}\nldfA001clienthost\n");
            // The data holds a zero byte, so its end must come from the count, not a terminator.
            var data = Encoding.ASCII.GetBytes("%PDF-1.4 print data\n\0 with a zero byte");
            var before = Directory.GetFiles(TcpOutput);
            var (client, incoming) = Connect();
            using (client)
            {
                var handler = Task.Run(() => LprHandler.HandleLpr(incoming));
                var stream = client.GetStream();
                var acks = new[]
                {
                    Send(stream, Line(2, "lp1")),                                      // receive a printer job
                    Send(stream, Line(2, $"{control.Length} cfA001clienthost")),       // receive control file
                    Send(stream, control.Concat(new byte[] { 0 }).ToArray()),
                    Send(stream, Line(3, $"{data.Length} dfA001clienthost")),          // receive data file
                    Send(stream, data.Concat(new byte[] { 0 }).ToArray()),
                };
                Assert.Equal(new[] { 0, 0, 0, 0, 0 }, acks);
                Assert.True(await Task.WhenAny(handler, Task.Delay(10000)) == handler);
                Assert.Equal(-1, stream.ReadByte()); // the service closed the connection
            }

            var file = Assert.Single(NewTcpFiles(before));
            // '/' is replaced by '_' and ".prt" is appended.
            Assert.Equal($"Q1_Q2 report-{id}.pdf.prt", Path.GetFileName(file));
            Assert.Equal(data, File.ReadAllBytes(file));
            // The upload fails under Mono, so the token is kept in the failed-uploads folder for a
            // retry.
            Assert.Equal("tok-lp1", File.ReadAllText(Path.Combine(TcpFailed, Path.GetFileName(file))));
        }

        [Fact]
        public async Task LprRefusesAWrongSubcommandAndIgnoresOtherCommands()
        {
            UseTcpPrinterConfigs(new LprTcpPrinterConfig { QueueName = "lp1", InterfaceToken = "tok-lp1" });
            var before = Directory.GetFiles(TcpOutput);
            // Subcommand 9 is not a valid receive-job subcommand; code 4 is a queue state request.
            foreach (var lines in new[] { new[] { Line(2, "lp1"), Line(9, "12 xfA001host") }, new[] { Line(4, "lp1 user") } })
            {
                var (client, incoming) = Connect();
                using (client)
                {
                    var handler = Task.Run(() => LprHandler.HandleLpr(incoming));
                    var stream = client.GetStream();
                    var answers = lines.Select(line => Send(stream, line)).ToList();
                    answers.Add(stream.ReadByte());
                    Assert.True(await Task.WhenAny(handler, Task.Delay(10000)) == handler);
                    // receive-job and the line of the wrong subcommand are acknowledged, then the job is dropped and the
                    // connection closed; a queue state request gets no answer.
                    Assert.Equal(lines.Length == 2 ? new[] { 0, 0, -1 } : new[] { -1, -1 }, answers);
                }
            }
            Assert.Empty(NewTcpFiles(before));
        }

        [Fact]
        public void LprSubcommandLinesWithoutCountAndNameAreRefused()
        {
            UseTcpPrinterConfigs(new LprTcpPrinterConfig { QueueName = "lp1", InterfaceToken = "tok-lp1" });
            var job = new LprPrintJob();
            var state = new LprConnectionState(null);
            // A count alone, and a count followed by only "cf", are both refused.
            foreach (var operand in new[] { "12", "12 cf" })
                Assert.False(job.TryParse(PrinoVan.Enums.LprReceiveJobSubcommand.ReceiveControlFile, operand, state));
            Assert.False(job.TryParse(PrinoVan.Enums.LprReceiveJobSubcommand.ReceiveDataFile, "12", state));
        }

        [Fact]
        public async Task RawJobIsReceivedForwardedToThePassthroughPrinterAndWrittenForUpload()
        {
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var config = UseTcpPrinterConfigs(new RawTcpPrinterConfig
            {
                InterfaceToken = "tok-raw", PassthroughModeEnabled = true, PassthroughIPAddress = "127.0.0.1",
                PassthroughPort = ((IPEndPoint)printer.LocalEndpoint).Port,
            });
            var data = Encoding.ASCII.GetBytes("\x1b%-12345X@PJL raw job");
            var before = Directory.GetFiles(TcpOutput);
            // The type is internal, so it is reached by name.
            var service = typeof(LprHandler).Assembly.GetType("PrinoVan.Service.TcpPrinterService.TcpPrinterService");
            var handlePrintJob = service.GetMethod("HandlePrintJob", BindingFlags.Static | BindingFlags.NonPublic);

            var (client, incoming) = Connect();
            var handler = Task.Run(() => (Task)handlePrintJob.Invoke(null, new object[] { incoming, config }));
            using (client)
                client.GetStream().Write(data, 0, data.Length);
            using (var forwarded = printer.AcceptTcpClient())
            {
                Assert.True(await Task.WhenAny(handler, Task.Delay(10000)) == handler);
                var received = new MemoryStream();
                // CopyTo reads until the service closes the forwarding connection.
                forwarded.GetStream().CopyTo(received);
                Assert.Equal(data, received.ToArray());
            }
            printer.Stop();

            var file = Assert.Single(NewTcpFiles(before));
            // A raw job has no name, so the file is named by timestamp and GUID.
            Assert.Matches(@"^\d{4}-\d\d-\d\d\.\d\d\.\d\d\.\d\d\.[0-9a-f-]{36}\.prt$", Path.GetFileName(file));
            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.Equal("tok-raw", File.ReadAllText(Path.Combine(TcpFailed, Path.GetFileName(file))));
        }

        [Fact]
        public void TcpPrinterConfigsAreReadAsRawOrLprAndKeptThroughSaving()
        {
            // TcpPrinterProtocol selects the subclass that each entry is read as.
            const string json = @"{ ""TcpPrinterConfigs"": [
                { ""TcpPrinterProtocol"": ""Raw"", ""InterfaceToken"": ""t1"", ""IncomingPort"": 9101, ""PassthroughModeEnabled"": true, ""PassthroughIPAddress"": ""printer"", ""PassthroughPort"": 9100 },
                { ""TcpPrinterProtocol"": ""Lpr"", ""InterfaceToken"": ""t2"", ""QueueName"": ""q"" } ],
              ""LprPrinterQueues"": { ""old"": ""t3"" } }";
            var configuration = JsonConvert.DeserializeObject<Configuration>(json);

            var raw = Assert.IsType<RawTcpPrinterConfig>(configuration.TcpPrinterConfigs[0]);
            Assert.Equal((9101, "t1", true, "printer", 9100), (raw.IncomingPort, raw.InterfaceToken, raw.PassthroughModeEnabled, raw.PassthroughIPAddress, raw.PassthroughPort));
            var lpr = Assert.IsType<LprTcpPrinterConfig>(configuration.TcpPrinterConfigs[1]);
            Assert.Equal(("q", "t2"), (lpr.QueueName, lpr.InterfaceToken));
            Assert.Equal("t3", configuration.LprPrinterQueues["old"]);

            var reread = JsonConvert.DeserializeObject<Configuration>(JsonConvert.SerializeObject(configuration));
            // The configs must survive a save and read-back unchanged, as compared by IsSame.
            Assert.True(raw.IsSame(reread.TcpPrinterConfigs[0]) && lpr.IsSame(reread.TcpPrinterConfigs[1]));
        }
    }
}
