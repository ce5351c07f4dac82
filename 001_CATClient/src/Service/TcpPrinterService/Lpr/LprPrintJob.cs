/*
 * Builds the job data for one LPR receive-job session from the subcommand lines and content blocks
 * that LprHandler reads. Each subcommand header records which kind of block comes next and sets
 * the block size and ReadNextUntilEnd on the shared LprConnectionState. The content block that
 * follows is handed back, then either parsed as control file lines or kept as the data, and the
 * flag is cleared. Once both a control file and a data file have been taken, in either order,
 * JobCreationFinished is set so the handler stops reading.
 */
using System;
using System.Diagnostics;
using System.Text;
using PrinoVan.Enums;

namespace PrinoVan.Service.TcpPrinterService.Lpr
{
    public class LprPrintJob
    {
        private enum LastReceived
        {
            Other,
            ControlFile,
            DataFile
        }

        /// <summary>
        /// Records which header came last, so TryParseReadUntilEnd knows how to treat the next
        /// content block. It returns to Other after each block.
        /// </summary>
        private LastReceived _lastReceived = LastReceived.Other;

        /// <summary>
        /// Each is set once its kind of content block has been taken; together they decide
        /// JobCreationFinished.
        /// </summary>
        private bool _receivedData;
        private bool _receivedControlFileLines;

        public string QueueName { get; set; }

        public int ByteCountControlFile { get; set; }
        public int JobNumber { get; set; }
        public string ControlFileName { get; set; }
        public string Host { get; set; }
        public string UserId { get; set; }
        public string JobName { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string SourceFileName { get; set; }

        public long ByteCountDataFile { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Handles the receive-control-file and receive-data-file subcommands. Any other subcommand
        /// returns false, which ends parsing in LprHandler without an upload. The next read is
        /// switched to a content block even when the operand failed to parse.
        /// </summary>
        public bool TryParse(LprReceiveJobSubcommand commandCode, string operand, LprConnectionState connectionState)
        {
            if (commandCode == LprReceiveJobSubcommand.ReceiveControlFile)
            {
                bool success = TryParseReceiveControlFile(operand);
                _lastReceived = LastReceived.ControlFile;
                connectionState.ReadNextUntilEnd = true;
                connectionState.ReadUntilEndDataSize = ByteCountControlFile;
                return success;
            }

            if (commandCode == LprReceiveJobSubcommand.ReceiveDataFile)
            {
                bool success = TryParseReceiveDataFile(operand);
                _lastReceived = LastReceived.DataFile;
                connectionState.ReadNextUntilEnd = true;
                connectionState.ReadUntilEndDataSize = ByteCountDataFile;
                return success;
            }

            return false;
        }

        /// <summary>
        /// Returns false if no header announced this block.
        /// </summary>
        public bool TryParseReadUntilEnd(byte[] buffer, LprConnectionState connectionState)
        {
            if (_lastReceived == LastReceived.ControlFile)
            {
                _lastReceived = LastReceived.Other;
                connectionState.ReadNextUntilEnd = false;
                _receivedControlFileLines = true;
                connectionState.JobCreationFinished = _receivedControlFileLines && _receivedData;
                return TryParseControlFileLines(Encoding.ASCII.GetString(buffer));
            }
            if (_lastReceived == LastReceived.DataFile)
            {
                _lastReceived = LastReceived.Other;
                connectionState.ReadNextUntilEnd = false;
                _receivedData = true;
                connectionState.JobCreationFinished = _receivedControlFileLines && _receivedData;

                // A later data file in the same job replaces this one.
                Data = buffer;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses an operand such as "123 cfA001myhost". 123 is the byte count, the three
        /// characters after the space are skipped, 001 gives job number 1, and "myhost" is stored
        /// as ControlFileName. The length check makes sure at least six characters follow the space
        /// before Substring runs.
        /// </summary>
        private bool TryParseReceiveControlFile(string msg)
        {
            int whitespaceIndex = msg.IndexOf(' ');
            if (whitespaceIndex < 0 || msg.Length < whitespaceIndex + 7)
            {
                return false;
            }

            string byteCountStr = msg.Substring(0, whitespaceIndex);
            if (!int.TryParse(byteCountStr, out int byteCount))
            {
                return false;
            }

            string afterSpace = msg.Substring(whitespaceIndex + 1);

            string jobNumberStr = afterSpace.Substring(3, 3);
            if (!int.TryParse(jobNumberStr, out int jobNumber))
            {
                return false;
            }

            string controlFileName = afterSpace.Substring(6);

            ByteCountControlFile = byteCount;
            JobNumber = jobNumber;
            ControlFileName = controlFileName;

            Debug.WriteLine($"Byte Count Control File: {byteCount}");
            Debug.WriteLine($"Job Number: {jobNumber}");
            Debug.WriteLine($"Control File Name: {controlFileName}");

            return true;
        }

        /// <summary>
        /// Each line's first character selects the field and the rest is its value. Letters not
        /// listed are ignored. Parsing stops at the first empty line, such as the one after a final
        /// LF, and the result is always true.
        /// </summary>
        private bool TryParseControlFileLines(string msg)
        {
            string[] lines = msg.Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                {
                    break;
                }

                string operand = line.Length > 1 ? line.Substring(1) : "";
                switch (line[0])
                {
                    case 'H':
                        Host = operand;
                        break;
                    case 'P':
                        UserId = operand;
                        break;
                    case 'J':
                        JobName = operand;
                        break;
                    case 'T':
                        Title = operand;
                        break;
                    case 'N':
                        SourceFileName = operand;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the byte count before the space is used; the file name after it is not kept.
        /// </summary>
        private bool TryParseReceiveDataFile(string operand)
        {
            int whitespaceIndex = operand.IndexOf(' ');
            if (whitespaceIndex < 0)
            {
                return false;
            }

            string byteCountStr = operand.Substring(0, whitespaceIndex);
            if (!long.TryParse(byteCountStr, out long byteCount))
            {
                return false;
            }

            ByteCountDataFile = byteCount;
            return true;
        }
    }
}
