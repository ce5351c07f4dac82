/*
 * Holds the state of one LPR connection. This is the accepted incoming client, an optional
 * outgoing client that callers open and close, flags for reading a counted data section, and the
 * print job being built. When debug mode is on at construction, it opens four write-only binary
 * files, one per traffic direction, in a "debug" folder beside the log file. SaveDebugLogIfEnabled
 * appends raw bytes to the file for the given direction and flushes after every write.
 * Acknowledgements go to the incoming stream as a single byte and are mirrored into the ToIncoming
 * log. Dispose releases both clients and any open debug files.
 */
using System;
using System.IO;
using System.Net.Sockets;
using PrinoVan.Enums;
using PrinoVan.IoCHelper;
using PrinoVan.Utils;

namespace PrinoVan.Service.TcpPrinterService.Lpr
{
    public class LprConnectionState : IDisposable
    {
        public Guid ConnectionId { get; }

        public TcpClient IncomingClient { get; }
        /// <summary>
        /// Calls GetStream on each access and yields null only when there is no client.
        /// </summary>
        public NetworkStream IncomingStream => IncomingClient?.GetStream();

        /// <summary>
        /// Settable so a connection can be opened later, and cleared again by CloseOutgoing.
        /// </summary>
        public TcpClient OutgoingClient { get; set; }
        public NetworkStream OutgoingStream => OutgoingClient?.GetStream();
        public bool IsOutgoingConnected => OutgoingClient != null && OutgoingClient.Connected;

        public bool ReadNextUntilEnd { get; set; }
        public long ReadUntilEndDataSize { get; set; }


        /// <summary>
        /// Starts with a fresh job, so a new state never has a null PrintJob.
        /// </summary>
        public LprPrintJob PrintJob { get; set; } = new LprPrintJob();

        public bool JobCreationFinished { get; set; }

        /// <summary>
        /// Computed once, when the type is first initialized, and that call also creates the
        /// directory.
        /// </summary>
        private static readonly string BaseDebugLogPath = GetBaseDebugLogPath();

        private readonly FileStream _debugFromIncomingFs;
        private readonly FileStream _debugToIncomingFs;
        private readonly FileStream _debugFromOutgoingFs;
        private readonly FileStream _debugToOutgoingFs;

        /// <summary>
        /// Read from configuration on every access, so the constructor and later log calls can see
        /// different values.
        /// </summary>
        private static bool DebugModeEnabled => IoC.ConfigurationProvider.Instance.EnableDebugMode;

        public LprConnectionState(TcpClient incomingClient)
        {
            ConnectionId = Guid.NewGuid();
            IncomingClient = incomingClient;

            if (DebugModeEnabled)
            {
                // One timestamp is shared so that all four files of a connection get the same name
                // prefix.
                var now = DateTime.Now;
                _debugFromIncomingFs = CreateDebugFileStream(now, LprDebugLogDirection.FromIncoming);
                _debugToIncomingFs = CreateDebugFileStream(now, LprDebugLogDirection.ToIncoming);
                _debugFromOutgoingFs = CreateDebugFileStream(now, LprDebugLogDirection.FromOutgoing);
                _debugToOutgoingFs = CreateDebugFileStream(now, LprDebugLogDirection.ToOutgoing);
            }
        }

        private FileStream CreateDebugFileStream(DateTime now, LprDebugLogDirection direction)
        {
            // The name is the timestamp (yyyyMMdd HHmmss), then the connection GUID, then the
            // direction, with a .bin extension. CreateNew throws if the file already exists, and
            // the GUID keeps names apart for connections opened in the same second.
            return new FileStream(Path.Combine(BaseDebugLogPath, string.Format("{0:yyyyMMdd HHmmss}-{1}-{2}.bin", now, ConnectionId, direction)), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        }

        public void SendPositiveAck()
        {
            // In the acknowledgement byte, 0 means accepted.
            SendAcknowledgement(0);
        }

        public void SendNegativeAck()
        {
            // In the acknowledgement byte, 1 means rejected.
            SendAcknowledgement(1);
        }

        public void SendAcknowledgement(byte b)
        {
            // Nothing is written or logged once the incoming socket reports it is disconnected.
            if (!IncomingClient.Connected)
                return;
            byte[] buffer = new byte[] { b };
            IncomingStream.Write(buffer, 0, buffer.Length);
            SaveDebugLogIfEnabled(buffer, buffer.Length, LprDebugLogDirection.ToIncoming);
        }

        private static string GetBaseDebugLogPath()
        {
            // CreateDirectory does nothing if the folder already exists.
            var path = Path.Combine(Path.GetDirectoryName(LogFileManager.LogFilePath), "debug");
            Directory.CreateDirectory(path);
            return path;
        }

        public void SaveDebugLogIfEnabled(byte[] buffer, LprDebugLogDirection direction)
        {
            SaveDebugLogIfEnabled(buffer, buffer.Length, direction);
        }

        /// <summary>
        /// The count lets callers log only the filled part of a receive buffer. If the files were
        /// not opened at construction, or the direction matches none of the four, nothing is
        /// written. Flush(true) also flushes the data to disk.
        /// </summary>
        public void SaveDebugLogIfEnabled(byte[] buffer, int count, LprDebugLogDirection direction)
        {
            if (!DebugModeEnabled)
                return;

            FileStream fileStream = null;

            if (direction == LprDebugLogDirection.FromIncoming)
                fileStream = _debugFromIncomingFs;
            else if (direction == LprDebugLogDirection.ToIncoming)
                fileStream = _debugToIncomingFs;
            else if (direction == LprDebugLogDirection.FromOutgoing)
                fileStream = _debugFromOutgoingFs;
            else if (direction == LprDebugLogDirection.ToOutgoing)
                fileStream = _debugToOutgoingFs;

            fileStream?.Write(buffer, 0, count);
            fileStream?.Flush(true);
        }

        public void CloseOutgoing()
        {
            OutgoingClient?.Close();
            // Clearing the reference makes IsOutgoingConnected false and lets a new outgoing
            // client be assigned.
            OutgoingClient = null;
        }

        public void Dispose()
        {
            IncomingClient?.Dispose();
            OutgoingClient?.Dispose();
            
            // The debug streams are null-checked because they exist only when debug mode was on at
            // construction.
            _debugFromIncomingFs?.Dispose();
            _debugToIncomingFs?.Dispose();
            _debugFromOutgoingFs?.Dispose();
            _debugToOutgoingFs?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
