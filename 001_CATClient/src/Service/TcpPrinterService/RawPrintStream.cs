using PrinoVan.Model.TcpPrinterConfig;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace PrinoVan.Service.TcpPrinterService
{
    /// <summary>
    /// The data of a raw print job as it is received on its connection; in passthrough mode every byte read is
    /// forwarded to the printer of the configuration as well.
    /// </summary>
    internal class RawPrintStream : Stream
    {
        private readonly NetworkStream _incomingStream;
        private TcpClient _outgoing;

        /// <summary>
        /// A failed connect is only logged. The job is still received and uploaded without
        /// passthrough, and null also comes back when passthrough is disabled.
        /// </summary>
        public RawPrintStream(TcpClient incoming, TcpPrinterConfigBase config)
        {
            _incomingStream = incoming.GetStream();
            try
            {
                _outgoing = TcpPrinterService.ConnectToOutgoing(config);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error trying to connect to passthrough printer {config.PassthroughIPAddress}:{config.PassthroughPort}:");
                Debug.WriteLine(ex);
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Forwarding happens as a side effect of reading, so the printer receives data at the pace
        /// the consumer reads it.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var bytesRead = _incomingStream.Read(buffer, offset, count);
            if (bytesRead > 0 && _outgoing != null)
            {
                try
                {
                    _outgoing.GetStream().Write(buffer, offset, bytesRead);
                }
                catch (IOException ex)
                {
                    Debug.WriteLine("Passthrough printer disconnected:");
                    Debug.WriteLine(ex);
                    CloseOutgoing();
                }
            }
            return bytesRead;
        }

        public override void Flush()
        {
            _outgoing?.GetStream().Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private void CloseOutgoing()
        {
            _outgoing?.Close();
            _outgoing = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the passthrough connection is closed here. The incoming client is disposed by
            // HandlePrintJob.
            if (disposing)
            {
                CloseOutgoing();
            }
            base.Dispose(disposing);
        }
    }
}
