/*
 * Works as an LPR proxy for one accepted client connection. It reads the first command line, uses
 * its queue name to connect to the matching configured printer, and replays every client byte to
 * that printer while parsing the traffic itself. For a receive-job command it walks the subcommand
 * lines and the content blocks they announce, with LprPrintJob choosing what comes next through
 * flags on the shared LprConnectionState. Along the way it reads the printer's acknowledgement
 * bytes and acknowledges the client. A finished job is saved and uploaded, and any remaining
 * traffic is then relayed raw in both directions until one side stops.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using PrinoVan.Enums;
using PrinoVan.Model.TcpPrinterConfig;

namespace PrinoVan.Service.TcpPrinterService.Lpr
{
    public static class LprHandler
    {
        /// <summary>
        /// Chunk size for every socket read. A read may return fewer bytes, so line and block ends
        /// are found by looking at what arrived, not by this size.
        /// </summary>
        private const int BUFFER_SIZE = 8192;

        /// <summary>
        /// Drives one client session to its end. The finally block always disposes the connection
        /// state, whether the job parsed, failed or threw.
        /// </summary>
        public static async Task HandleLpr(TcpClient incoming)
        {
            LprConnectionState connectionState = null;
            try
            {
                connectionState = new LprConnectionState(incoming);
                Debug.WriteLine($"Created LprConnectionState with ConnectionId {connectionState.ConnectionId}");

                // The first line is read without acknowledging it because its queue name operand
                // picks the outgoing printer. Its bytes are kept in fullBuffer so they can be
                // replayed once that printer is connected.
                if (TryReadLineAndForward<LprCommand>(connectionState, out var command, out var operand, out var fullBuffer, false))
                {
                    connectionState.PrintJob.QueueName = operand;
                    connectionState.OutgoingClient = ConnectToOutgoing(operand);
                    if (connectionState.IsOutgoingConnected)
                    {
                        connectionState.OutgoingStream.Write(fullBuffer, 0, fullBuffer.Length);
                        connectionState.SaveDebugLogIfEnabled(fullBuffer, fullBuffer.Length, LprDebugLogDirection.ToOutgoing);
                        // Only after a receive-job command is a one-byte acknowledgement read from
                        // the printer here. Other commands are left for ForwardInBothDirections to
                        // relay.
                        if (command == LprCommand.ReceivePrinterJob)
                        {
                            CheckAcknowledgement(connectionState);
                        }
                    }

                    if (command == LprCommand.ReceivePrinterJob)
                    {
                        // The client is acknowledged even when no printer connection could be
                        // made, so the job can still be captured locally.
                        connectionState.SendPositiveAck();

                        bool upload = true;
                        // Alternates between subcommand lines and the content blocks they
                        // announce. TryParse sets ReadNextUntilEnd and the block size on the
                        // connection state. TryParseReadUntilEnd clears the flag again and sets
                        // JobCreationFinished once both a control file and a data file have
                        // arrived.
                        while (!connectionState.JobCreationFinished)
                        {
                            if (connectionState.ReadNextUntilEnd)
                            {
                                var readUntilEndBuffer = ReadUntilEnd(connectionState.ReadUntilEndDataSize, connectionState);
                                if (connectionState.IsOutgoingConnected)
                                {
                                    // ReadUntilEnd has already forwarded the block and its
                                    // trailing zero byte, so the printer's reply to the block is
                                    // read here before the client is acknowledged.
                                    CheckAcknowledgement(connectionState);
                                }
                                connectionState.SendPositiveAck();

                                if (!connectionState.PrintJob.TryParseReadUntilEnd(readUntilEndBuffer, connectionState))
                                {
                                    upload = false;
                                    break;
                                }
                            }
                            else
                            {
                                // Subcommand lines are acknowledged inside TryReadLineAndForward.
                                // A client disconnect ends the loop.
                                if (!TryReadLineAndForward<LprReceiveJobSubcommand>(connectionState, out var subCommand, out operand, out var _))
                                {
                                    break;
                                }

                                // An unknown subcommand or a malformed operand stops the job and
                                // suppresses the upload.
                                if (!connectionState.PrintJob.TryParse(subCommand, operand, connectionState))
                                {
                                    upload = false;
                                    break;
                                }
                            }
                        }

                        if (upload)
                        {
                            LprPrintJob job = connectionState.PrintJob;
                            // The name falls back from FileName to the N line of the control file,
                            // then to a random name.
                            await TcpPrinterService.SaveAndUpload(job.FileName ?? job.SourceFileName ?? TcpPrinterService.GetRandomFileName(), new MemoryStream(job.Data), job, null);
                        }
                    }
                    else
                    {
                        Debug.WriteLine($"Command with code {command} not implemented. Not parsing");
                    }

                    // After the job, whatever else the client and printer exchange is relayed
                    // untouched.
                    ForwardInBothDirections(connectionState);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Exception occurred when trying to handle LPR ({connectionState?.IncomingClient.Client.RemoteEndPoint})");
                Debug.WriteLine(ex);

                // After an exception the client may still reach its printer.
                // ForwardInBothDirections returns at once if either side is gone or the state was
                // never created.
                ForwardInBothDirections(connectionState);
            }
            finally
            {
                connectionState?.Dispose();
            }
        }

        /// <summary>
        /// Reads one LF-terminated line from the client and forwards each chunk to the printer as
        /// it arrives. When a chunk ends the line, it reads the printer's acknowledgement so that
        /// byte is not later taken for relayed data. The first byte becomes the command code and
        /// the rest, minus the LF, becomes the operand: bytes 02 'l' 'p' '\n' give code 2 and
        /// operand "lp". Returns false only when the client disconnects before the line ends.
        /// </summary>
        private static bool TryReadLineAndForward<T>(LprConnectionState connectionState, out T commandCode, out string operand, out byte[] fullBuffer, bool sendPositiveAck = true) where T : struct, Enum
        {
            NetworkStream incoming = connectionState.IncomingStream;
            using MemoryStream memoryStream = new();
            byte[] buffer = new byte[BUFFER_SIZE];
            while (true)
            {
                int bytesRead = incoming.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    Debug.WriteLine("Incoming disconnected. Read 0");
                    commandCode = default;
                    operand = null;
                    fullBuffer = null;
                    return false;
                }
                connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, LprDebugLogDirection.FromIncoming);

                if (connectionState.IsOutgoingConnected)
                {
                    connectionState.OutgoingStream.Write(buffer, 0, bytesRead);
                    connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, LprDebugLogDirection.ToOutgoing);
                    // A line counts as finished only when a read ends exactly on LF. An LF in the
                    // middle of a chunk does not end it.
                    if (buffer[bytesRead - 1] == '\n')
                    {
                        CheckAcknowledgement(connectionState);
                    }
                }

                memoryStream.Write(buffer, 0, bytesRead);

                if (buffer[bytesRead - 1] == '\n')
                {
                    break;
                }
            }

            fullBuffer = memoryStream.ToArray();
            commandCode = Unsafe.As<byte, T>(ref fullBuffer[0]);

            // Operand length: drop the command byte, and also the LF when it is present.
            int length = fullBuffer.Length - 1;
            if (fullBuffer[fullBuffer.Length - 1] == '\n')
            {
                length--;
            }
            operand = Encoding.ASCII.GetString(fullBuffer, 1, length);
            if (sendPositiveAck)
            {
                connectionState.SendPositiveAck();
            }
            return true;
        }

        /// <summary>
        /// Reads a content block of dataSize bytes plus the single zero byte that ends it in LPR,
        /// forwarding every chunk to the printer. It returns the content without that zero byte.
        /// For dataSize 5 the expected count is 6: once 6 or more bytes have arrived and the last
        /// byte read is 0, that byte is dropped and reading stops. On client disconnect, whatever
        /// was collected so far is returned.
        /// </summary>
        private static byte[] ReadUntilEnd(long dataSize, LprConnectionState connectionState)
        {
            long expectedReadCount = dataSize + 1;

            NetworkStream incoming = connectionState.IncomingStream;
            using MemoryStream memoryStream = new();
            long readSoFar = 0;
            byte[] buffer = new byte[BUFFER_SIZE];
            bool finished = false;
            while (true)
            {
                int bytesRead = incoming.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    Debug.WriteLine("Incoming disconnected. Read 0");
                    break;
                }
                connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, LprDebugLogDirection.FromIncoming);

                if (connectionState.IsOutgoingConnected)
                {
                    connectionState.OutgoingStream.Write(buffer, 0, bytesRead);
                    connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, LprDebugLogDirection.ToOutgoing);
                }

                readSoFar += bytesRead;

                int length = bytesRead;
                // Both conditions are needed because a zero byte can occur inside binary content.
                // Only a zero at the end of a read that reaches the announced size counts as the
                // terminator.
                if (readSoFar >= expectedReadCount && buffer[bytesRead - 1] == 0)
                {
                    finished = true;
                    length--;
                    readSoFar--;
                }

                memoryStream.Write(buffer, 0, length);

                if (finished)
                {
                    break;
                }
            }

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Reads the printer's one-byte reply. A socket error or a closed stream shuts the outgoing
        /// side, after which IsOutgoingConnected is false and the session continues with the client
        /// alone. A nonzero byte is only logged and does not change the flow.
        /// </summary>
        private static void CheckAcknowledgement(LprConnectionState connectionState)
        {
            byte[] buffer = new byte[1];
            int read;
            try
            {
                read = connectionState.OutgoingStream.Read(buffer, 0, buffer.Length);
            }
            catch (IOException ex) when (ex.InnerException is SocketException socketException)
            {
                // Possible errorcode:
                // https://docs.microsoft.com/en-us/windows/win32/winsock/windows-sockets-error-codes-2
                Debug.WriteLine("Outgoing disconnected. Error: " + new Win32Exception(socketException.NativeErrorCode).Message);
                connectionState.CloseOutgoing();
                return;
            }
            if (read == 0)
            {
                Debug.WriteLine("Outgoing disconnected. Read 0");
                connectionState.CloseOutgoing();
            }
            else
            {
                connectionState.SaveDebugLogIfEnabled(buffer, read, LprDebugLogDirection.FromOutgoing);

                if (buffer[0] != 0)
                {
                    Debug.WriteLine($"Outgoing sent negative acknowledgement: {buffer[0]}");
                }
            }
        }

        /// <summary>
        /// Pumps bytes both ways on two tasks and blocks until the first direction stops, by close
        /// or by socket error. The other task is not awaited here, and the caller disposes the
        /// connection state afterwards.
        /// </summary>
        private static void ForwardInBothDirections(LprConnectionState connectionState)
        {
            if (connectionState?.IsOutgoingConnected != true || !connectionState.IncomingClient.Connected)
            {
                return;
            }

            Debug.WriteLine("Starting to forward between Passthrough Server and client");

            void ForwardOneWay(NetworkStream readFrom, NetworkStream forwardTo, System.Net.EndPoint readFromRemote, LprDebugLogDirection readFromLogDirection, LprDebugLogDirection forwardToLogDirection)
            {
                byte[] buffer = new byte[BUFFER_SIZE];
                int bytesRead;
                while (true)
                {
                    try
                    {
                        bytesRead = readFrom.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            Debug.WriteLine($"Connection gracefully closed. Remote: {readFromRemote}");
                            return;
                        }
                        connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, readFromLogDirection);

                        forwardTo.Write(buffer, 0, bytesRead);
                        connectionState.SaveDebugLogIfEnabled(buffer, bytesRead, forwardToLogDirection);
                    }
                    catch (IOException ex) when (ex.InnerException is SocketException socketException)
                    {
                        // Interrupted and ConnectionReset are logged briefly as ordinary closes.
                        // Any other socket error is logged with the full exception.
                        if (socketException.SocketErrorCode == SocketError.Interrupted || socketException.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            Debug.WriteLine($"Connection closed. {socketException.SocketErrorCode}. Remote: {readFromRemote}");
                        }
                        else
                        {
                            Debug.WriteLine($"Exception when reading from Remote: {readFromRemote}");
                            Debug.WriteLine(ex);
                        }
                        return;
                    }
                }
            }

            Task[] tasks =
            {
                Task.Run(() => ForwardOneWay(connectionState.IncomingStream, connectionState.OutgoingStream, connectionState.IncomingClient.Client.RemoteEndPoint, LprDebugLogDirection.FromIncoming,
                    LprDebugLogDirection.ToOutgoing)),
                Task.Run(() => ForwardOneWay(connectionState.OutgoingStream, connectionState.IncomingStream, connectionState.OutgoingClient.Client.RemoteEndPoint, LprDebugLogDirection.FromOutgoing,
                    LprDebugLogDirection.ToIncoming))
            };

            Task.WaitAny(tasks);
        }

        /// <summary>
        /// Picks the first LPR printer config whose queue name equals the client's queue name
        /// exactly, then opens the connection through TcpPrinterService.
        /// </summary>
        private static TcpClient ConnectToOutgoing(string queueName)
        {
            TcpPrinterConfigBase printerConfig = IoCHelper.IoC.ConfigurationProvider.Instance.TcpPrinterConfigs
                .FirstOrDefault(x => x is LprTcpPrinterConfig lprConfig && lprConfig.QueueName == queueName);
            return TcpPrinterService.ConnectToOutgoing(printerConfig);
        }
    }
}
