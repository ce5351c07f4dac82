/*
 * Tracks one upload for display. MadeProgress counts commands toward 136 and reports the
 * percentage, SecondsRemaining counts down from an 18-second average using a stopwatch, and every
 * change is raised through StatusChanged. Each failure method logs debug details, raises a Failure
 * status and resets the counter and stopwatch. Finished does the same after its completion
 * statuses, so one instance serves repeated uploads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using PrinoVan.Utils;
using PrinoVan.Enums;

namespace PrinoVan.Service.Nfc
{
    public class NfcProgress
    {
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// NfcTransmitter calls MadeProgress once per command: 7 to prepare, 101 for the image, and
        /// 1 plus one per refresh poll to finish. A run can therefore end below 136, and Finished
        /// then sets the counter.
        /// </summary>
        private const int TOTAL_COMMAND_NUM = 136;

        private const int AVERAGE_SECONDS = 18;

        private int _progressAbsolute;

        /// <summary>
        /// Integer truncation: 68 of 136 gives 50, and 135 gives 99.
        /// </summary>
        public int ProgressPercent => (int)(_progressAbsolute / (double)TOTAL_COMMAND_NUM * 100);

        /// <summary>
        /// For example, after 5.7 seconds the result is 18 - 5 = 13, and from 17 seconds on it
        /// stays at 1. It is 0 only while the counter equals 136, which happens inside Finished
        /// before its reset.
        /// </summary>
        public int SecondsRemaining
        {
            get
            {
                if (_progressAbsolute == TOTAL_COMMAND_NUM)
                {
                    return 0;
                }
                else
                {
                    return Math.Max(AVERAGE_SECONDS - (int)_stopwatch.Elapsed.TotalSeconds, 1);
                }
            }
        }
        
        /// <summary>
        /// False after any reset, because Stopwatch.Reset also stops the stopwatch.
        /// </summary>
        public bool HasStarted => _stopwatch.IsRunning;

        private string m_status;

        public string Status => m_status;

        public NfcProgress()
        {
        }

        public void Start()
        {
            _stopwatch.Start();
        }

        public void MadeProgress()
        {
            // Caps the counter at 135, so only Finished can show 100%.
            if (_progressAbsolute >= TOTAL_COMMAND_NUM - 1)
            {
                return;
            }

            _progressAbsolute++;
            ChangeStatus($"{ProgressPercent}%", StatusType.Neutral);
        }

        public void FailedException(NfcTransmissionStep step, Exception exception, string tip = null)
        {
            // The tip, when given, is appended on its own line; the full exception text goes only
            // to the debug info.
            string message = $"Uploading failed.\nCurrent Step: {step.GetFriendlyString()}";
            if (tip != null)
            {
                message += $"\n{tip}";
            }
            
            UpdateStatusAndResetProgress(message, exception.ToString(), StatusType.Failure);
        }

        public void FailedEmptyResponse(NfcTransmissionStep step, byte[] sendBuffer)
        {
            UpdateStatusAndResetProgress(
                $"Uploading failed.\nCurrent Step: {step.GetFriendlyString()}" +
                "\nNo response",
                $"No response ({_progressAbsolute} / {TOTAL_COMMAND_NUM})\nSendBuffer: {BitConverter.ToString(sendBuffer)}",
                StatusType.Failure);
        }

        /// <summary>
        /// The byte widens to ushort, so an expected 0 is shown as 00-00.
        /// </summary>
        public void FailedWrongNfcChipError(NfcTransmissionStep step, byte[] sendBuffer, byte expectedError, byte actualError)
        {
            FailedAtPart(step, sendBuffer, expectedError, actualError, "Nfc Chip");
        }

        public void FailedWrongEPaperError(NfcTransmissionStep step, byte[] sendBuffer, ushort[] anyExpectedError, ushort actualError)
        {
            // Every listed value, formatted as hex, would have been accepted.
            var friendlyExpected = anyExpectedError.Select(NfcUtils.ToHex);
            UpdateStatusAndResetProgress(
                $"Uploading failed.\nCurrent Step: {step.GetFriendlyString()}",
                $"Uploading failed ({_progressAbsolute} / {TOTAL_COMMAND_NUM}). " +
                $"SendBuffer: {BitConverter.ToString(sendBuffer)}; Part: e-Paper; Any expected errors: {string.Join(", ", friendlyExpected)}; Actual error: {actualError}",
                StatusType.Failure);
        }

        public void FailedWrongReaderError(NfcTransmissionStep step, byte[] sendBuffer, ushort expectedError, ushort actualError)
        {
            FailedAtPart(step, sendBuffer, expectedError, actualError, "Reader");
        }

        private void FailedAtPart(NfcTransmissionStep step, byte[] sendBuffer, ushort expectedError, ushort actualError, string part)
        {
            string friendlyExpected = NfcUtils.ToHex(expectedError);
            string friendlyActual = NfcUtils.ToHex(actualError);

            UpdateStatusAndResetProgress(
                "Uploading failed.\n" +
                $"Current Step: {step.GetFriendlyString()}",
                $"Uploading failed ({_progressAbsolute} / {TOTAL_COMMAND_NUM}). SendBuffer: {BitConverter.ToString(sendBuffer)}; Part: {part}; Expected error: {friendlyExpected}; Actual error: {friendlyActual}",
                StatusType.Failure);
        }

        /// <summary>
        /// Order matters: Debug output and handlers see the counter before it is zeroed, and the
        /// stopwatch is stopped and cleared for the next Start.
        /// </summary>
        private void UpdateStatusAndResetProgress(string userInfo, string debugInfo, StatusType statusType = StatusType.Failure)
        {
            Debug.WriteLine(debugInfo);
            ChangeStatus(userInfo, statusType, debugInfo);
            _progressAbsolute = 0;
            _stopwatch.Reset();
        }

        /// <summary>
        /// Raises two Completed statuses: first 100% with the counter at 136, then the success
        /// message, after which the counter and stopwatch are reset.
        /// </summary>
        public void Finished()
        {
            if (_progressAbsolute < TOTAL_COMMAND_NUM)
            {
                _progressAbsolute = TOTAL_COMMAND_NUM;
            }
            
            ChangeStatus($"{ProgressPercent}%", StatusType.Completed);
            UpdateStatusAndResetProgress("Successfully completed", "Successfully completed", StatusType.Completed);
        }

        private void ChangeStatus(string status, StatusType statusType, string debugInfo = null)
        {
            // Status is assigned before the event is raised, so handlers that read Status see the
            // new text.
            m_status = status;
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(status, statusType, debugInfo));
        }
    }
}
