using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using PCSC;
using PCSC.Monitoring;
using PrinoVan.Enums;
using PrinoVan.Service.Nfc;
using PrinoVan.Utils;
using Xunit;

namespace CATClient.Tests
{
    /// <summary>
    /// Jobs 4 and 5: the URLs of the program's own scheme (browser-PDF printing, NFC e-paper), the e-paper image planes and
    /// the transmission of an image to an e-paper tag through the reader (a fake PC/SC reader stands for the device).
    /// </summary>
    public class PrintAndNfcTests
    {
        [Fact]
        public void UrlsOfTheProgramsSchemeAreToldApart()
        {
            const string nfc = "ilxclient://e-paper-tag/?image_url=x&result_url=y";
            // The upper-case scheme and host check that the URL is recognised regardless of case.
            const string pdf = "ILXCLIENT://Browser-PDF/?file=a.pdf";

            Assert.True(UrlUtils.IsSolbevanUrl(nfc) && UrlUtils.IsSolbevanUrl(pdf));
            Assert.True(UrlUtils.IsNfcUrl(nfc) && !UrlUtils.IsBrowserPdfUrl(nfc));
            Assert.True(UrlUtils.IsBrowserPdfUrl(pdf) && !UrlUtils.IsNfcUrl(pdf));
            // A printer name or a file (the other command line forms) is no URL of the scheme
            Assert.False(UrlUtils.IsSolbevanUrl("CAT PDF"));
            Assert.False(UrlUtils.IsSolbevanUrl(@"C:\Users\me\ilxclient.pdf"));
        }

        [Fact]
        public void BrowserPdfUrlGivesFileSourceAndReferrerUnescaped()
        {
            // The source_url value holds an escaped '&' and '='. It stays whole only because the
            // query is split at '&' before unescaping.
            var parameters = UrlUtils.GetUrlParameters(
                "ilxclient://browser-pdf/?file=C%3A%5CTemp%5Cmy%20invoice.pdf" +
                "&source_url=https%3A%2F%2Fshop.example%2Finvoice%3Fid%3D7%26x%3D1&referer_url=a=b");

            Assert.Equal(@"C:\Temp\my invoice.pdf", parameters["file"]);
            Assert.Equal("https://shop.example/invoice?id=7&x=1", parameters["source_url"]);
            Assert.Equal("a=b", parameters["referer_url"]); // split at the first '='
            Assert.Equal(3, parameters.Count);
        }

        [Fact]
        public void NfcUrlIsRefusedForAnotherPathOrWithoutResultUrl()
        {
            // The path must be e-paper-tag, even when both parameters are present.
            Assert.Throws<InvalidOperationException>(() =>
                UrlUtils.GetNfcUrls("ilxclient://browser-pdf/?image_url=a&result_url=b", out _, out _));
            // A missing result_url fails on the dictionary lookup, not with a message of its own.
            Assert.Throws<KeyNotFoundException>(() =>
                UrlUtils.GetNfcUrls("ilxclient://e-paper-tag/?image_url=a", out _, out _));
        }

        /// <summary>200 x 200: white with a black block and a red block (the e-paper shows white, black and red).</summary>
        static Bitmap TestImage()
        {
            // 200 x 200 matches the planes' size of 200 rows of 25 bytes.
            var bitmap = new Bitmap(200, 200);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // The blocks start at x = 20 and x = 110, neither a multiple of 8, so set bits
                // begin in the middle of a byte.
                g.FillRectangle(Brushes.Black, 20, 20, 77, 160);
                // This red lies within the plane test used below (R > 150, G < 150, B < 200).
                g.FillRectangle(new SolidBrush(Color.FromArgb(230, 20, 30)), 110, 50, 61, 90);
            }
            return bitmap;
        }

        /// <summary>One bit per pixel, 25 bytes a row, leftmost pixel in the highest bit.</summary>
        static byte[] Plane(Bitmap bitmap, Func<Color, bool> isSet)
        {
            // 200 * 200 pixels / 8 bits = 5000 bytes.
            var plane = new byte[5000];
            for (int y = 0; y < 200; y++)
                for (int x = 0; x < 200; x++)
                    if (isSet(bitmap.GetPixel(x, y)))
                        plane[25 * y + x / 8] |= (byte)(0x80 >> (x % 8));
            return plane;
        }

        [Fact]
        public void BitmapPreparerGivesTheWhitePlaneAndTheRedPlane()
        {
            using var bitmap = TestImage();

            BitmapPreparer.GetImageHalfs(bitmap, out byte[] firstHalf, out byte[] secondHalf);

            // ToArgb() == -1 holds only for opaque pure white, so the first plane marks the white
            // pixels.
            Assert.Equal(Plane(bitmap, c => c.ToArgb() == -1), firstHalf.Take(5000));
            Assert.Equal(Plane(bitmap, c => c.R > 150 && c.G < 150 && c.B < 200), secondHalf.Take(5000));
            // These guard against a trivially matching result: both blocks are wide enough to fill
            // whole bytes in each plane.
            Assert.Contains(firstHalf, b => b == 0xFF);
            Assert.Contains(secondHalf, b => b == 0xFF);
            // The halves may be longer than one plane; any bytes past 5000 must be zero.
            Assert.All(firstHalf.Skip(5000).Concat(secondHalf.Skip(5000)), b => Assert.Equal(0, b));
        }

        /// <summary>A reader with an e-paper tag on it: answers the UID request and each command; records what it was sent.</summary>
        sealed class FakeReader : ICardReader, ISCardContext
        {
            public const string NAME = "Fake NFC reader";
            public static readonly byte[] UID = { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 };
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>Answer to a command (without the 7-byte header); null: the tag's normal answer</summary>
            public Func<byte[], byte[]> Fault = _ => null;

            public string[] GetReaders() => new[] { NAME };
            public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol) => this;
            public void Dispose() { }

            public int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer)
            {
                Sent.Add(sendBuffer);
                byte[] answer;
                // The UID request is FF CA 00 00 00, and its answer is the UID followed by status
                // 90 00.
                if (sendBuffer[1] == 0xCA)
                {
                    answer = UID.Concat(new byte[] { 0x90, 0x00 }).ToArray();
                }
                else
                {
                    // Skips the reader frame FF 00 00 00 <length> D4 42.
                    var command = sendBuffer.Skip(7).ToArray();
                    // e-paper answer: FFFF to the wake-up commands, FF00 (refreshed) to the refresh status, else 0000
                    ushort ePaper = command[0] != 0xCD ? (ushort)0xFFFF : command[1] == 0x08 ? (ushort)0xFF00 : (ushort)0;
                    answer = Fault(command) ?? new byte[] { 0xD5, 0x43, 0x00, (byte)(ePaper >> 8), (byte)ePaper, 0x90, 0x00 };
                }
                // receiveBuffer must be at least as long as the answer, or Array.Copy throws.
                Array.Copy(answer, receiveBuffer, answer.Length);
                return answer.Length;
            }
        }

        sealed class FakeMonitor : ISCardMonitor
        {
            public event EventHandler<CardStatusEventArgs> CardInserted;
            public bool Monitoring { get; private set; }
            public void Start(string readerName) => Monitoring = true;
            public void Dispose() => Monitoring = false;

            /// <summary>The tag is switched on (UID read), then placed (transmission): two insertions</summary>
            public void PlaceTag()
            {
                CardInserted?.Invoke(this, new CardStatusEventArgs());
                CardInserted?.Invoke(this, new CardStatusEventArgs());
            }
        }

        /// <summary>Runs the test with the fake reader as NfcConnector's reader context and card monitor; restores them after.</summary>
        static void WithReader(ISCardContext reader, Action<FakeMonitor> test)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Private static properties are looked up by name, so renaming them breaks these
            // tests.
            var context = typeof(NfcConnector).GetProperty("Context", flags);
            var monitor = typeof(NfcConnector).GetProperty("Monitor", flags);
            // The state is static and shared, so the originals are put back in finally even when
            // the test fails.
            object oldContext = context.GetValue(null), oldMonitor = monitor.GetValue(null);
            var fakeMonitor = new FakeMonitor();
            context.SetValue(null, reader);
            monitor.SetValue(null, fakeMonitor);
            try
            {
                test(fakeMonitor);
            }
            finally
            {
                // The wait is cancelled before the fakes are replaced, so the monitoring started
                // by the test ends against the fake.
                NfcConnector.CancelWait();
                context.SetValue(null, oldContext);
                monitor.SetValue(null, oldMonitor);
            }
        }

        [Fact]
        public void FailingReaderContextIsReleasedAndEstablishedAgain()
        {
            var reader = new FailingContext();
            // GetReaders throws here, yet the connector answers with no readers and disposes the
            // context.
            WithReader(reader, monitor => Assert.Empty(NfcConnector.GetAvailableReaders()));
            Assert.True(reader.Disposed);
        }

        /// <summary>A reader context of a stopped smart-card service: each query fails.</summary>
        sealed class FailingContext : ISCardContext, IDisposable
        {
            public bool Disposed;
            public string[] GetReaders() => throw new PCSC.Exceptions.PCSCException("Service stopped");
            public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol) => throw new NotSupportedException();
            public void Dispose() => Disposed = true;
        }

        static NfcTransmitter NewTransmitter(Bitmap bitmap, List<StatusChangedEventArgs> statuses)
        {
            var transmitter = new NfcTransmitter(bitmap);
            // The lock guards the list in case statuses are raised on a thread other than the
            // test's.
            transmitter.Progress.StatusChanged += (s, e) => { lock (statuses) statuses.Add(e); };
            return transmitter;
        }

        [Fact]
        public void TagOnTheReaderGetsTheImageAndTheTransmissionCompletes()
        {
            using var bitmap = TestImage();
            BitmapPreparer.GetImageHalfs(bitmap, out byte[] firstHalf, out byte[] secondHalf);
            var statuses = new List<StatusChangedEventArgs>();
            var transmitter = NewTransmitter(bitmap, statuses);
            var connected = new ManualResetEventSlim();
            transmitter.EPaperConnected += (s, e) => connected.Set();
            var reader = new FakeReader();
            int sentCount = 0;

            WithReader(reader, monitor =>
            {
                Assert.Equal(new[] { FakeReader.NAME }, NfcConnector.GetAvailableReaders());
                transmitter.WaitForEPaperAndTransmit(FakeReader.NAME);
                Assert.True(NfcConnector.IsMonitoring());

                monitor.PlaceTag();
                // The connection is reported asynchronously, so the test waits up to 5 seconds for
                // it.
                Assert.True(connected.Wait(5000));
                Assert.Equal("04-A1-B2-C3-D4-E5-F6", transmitter.EPaperUid);

                // The same tag again is not written twice; after "Transmit again" it is
                sentCount = reader.Sent.Count;
                monitor.PlaceTag();
                Assert.Equal(sentCount + 1, reader.Sent.Count); // only the UID request
                transmitter.ResetAlreadyTransmittedEPapers();
                monitor.PlaceTag();
                // The first run sent sentCount messages, the repeat placement sent one UID
                // request, and the reset placement sent sentCount again: 2 * sentCount + 1.
                Assert.Equal(2 * sentCount + 1, reader.Sent.Count);
            });

            // UID request, then each command in the reader's frame: FF 00 00 00 <length> D4 42 <command>
            var sent = reader.Sent.Take(sentCount).ToList();
            Assert.Equal(new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 }, sent[0]);
            var commands = sent.Skip(1).ToList();
            // The length byte counts everything after the five-byte FF 00 00 00 <length> prefix.
            Assert.All(commands, c => Assert.Equal(new byte[] { 0xFF, 0x00, 0x00, 0x00, (byte)(c.Length - 5), 0xD4, 0x42 }, c.Take(7)));
            string Code(byte[] c) => BitConverter.ToString(c, 7, 2);
            // Each plane is 50 blocks of 100 bytes, which makes 5000. CD-04 comes between the
            // planes, and CD-06, CD-08 come at the end.
            var expectedCodes = new[] { "FF-FE", "AE-46", "CD-0D", "CD-00", "CD-01", "CD-02", "CD-03" }
                .Concat(Enumerable.Repeat("CD-05", 50)).Concat(new[] { "CD-04" }).Concat(Enumerable.Repeat("CD-05", 50))
                .Concat(new[] { "CD-06", "CD-08" });
            Assert.Equal(expectedCodes, commands.Select(Code));
            // The image: 100 blocks of 100 bytes (CD 05 64 <data>), the white plane and then the red plane
            var imageCommands = commands.Where(c => Code(c) == "CD-05").ToList();
            // Byte 9 is the block length; the data starts at byte 10.
            Assert.All(imageCommands, c => Assert.Equal(100, c[9]));
            Assert.Equal(firstHalf.Take(5000).Concat(secondHalf.Take(5000)), imageCommands.SelectMany(c => c.Skip(10)));

            Assert.DoesNotContain(statuses, s => s.StatusType == StatusType.Failure);
            Assert.Contains(statuses, s => s.StatusType == StatusType.Neutral && s.Status == "50%");
            Assert.Equal("Successfully completed", statuses.Last().Status);
            Assert.Equal(StatusType.Completed, statuses.Last().StatusType);
            Assert.Equal(NfcTransmissionStep.None, transmitter.CurrentStep);
        }

        [Fact]
        public void FailedTransmissionReportsItsStepAndTheTagCanBePlacedAgain()
        {
            using var bitmap = TestImage();
            var statuses = new List<StatusChangedEventArgs>();
            var transmitter = NewTransmitter(bitmap, statuses);
            var reader = new FakeReader();

            WithReader(reader, monitor =>
            {
                transmitter.WaitForEPaperAndTransmit(FakeReader.NAME);

                // Error of the NFC chip while preparing: the transmission stops at that command
                reader.Fault = c => c[0] == 0xCD && c[1] == 0x0D ? new byte[] { 0xD5, 0x43, 0x01, 0x63, 0x00 } : null;
                monitor.PlaceTag();
                // Byte 8 is the command's second byte, so the last message sent is the failing
                // one.
                Assert.Equal(0x0D, reader.Sent.Last()[8]);
                var failure = statuses.Last();
                Assert.Equal(StatusType.Failure, failure.StatusType);
                Assert.Equal("Uploading failed.\nCurrent Step: Preparing", failure.Status);
                Assert.Contains("Part: Nfc Chip", failure.DebugInfo);

                // Placed again (not marked as written): the tag gives no answer to the first image block
                reader.Fault = c => c[0] == 0xCD && c[1] == 0x05 ? Array.Empty<byte>() : null;
                monitor.PlaceTag();
                Assert.Equal(0x05, reader.Sent.Last()[8]);
                failure = statuses.Last();
                Assert.Equal("Uploading failed.\nCurrent Step: Sending image\nNo response", failure.Status);
                Assert.Equal(StatusType.Failure, failure.StatusType);
            });
            // Neither placement may end as completed.
            Assert.DoesNotContain(statuses, s => s.StatusType == StatusType.Completed);
        }
    }
}
