/*
 * Uploads one bitmap to e-paper tags through an NFC reader. WaitForEPaperAndTransmit hooks
 * NfcConnector so that each insertion pair supplies a reader and a UID. UIDs already written are
 * skipped; otherwise Prepare, SendBitmap and Finish run in that order. Every command goes through
 * SendAndCheckResult, which frames and sends it, counts progress and checks the reply with
 * NfcUtils.HandleError. The first failure stops the chain after Progress has already reported it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Enums;
using PCSC;
using PCSC.Exceptions;

namespace PrinoVan.Service.Nfc
{
    public class NfcTransmitter
    {
        /// <summary>
        /// Expected chip and reader codes, passed to NfcUtils.HandleError for every command.
        /// </summary>
        private const byte EXPECTED_NFC_CHIP_ERROR = 0;

        private const ushort EXPECTED_READER_ERROR = 0x9000;

        private readonly NfcImage _image;

        private NfcTransmissionStep m_currentStep;

        private ICardReader m_cardReader;

        private ICardReader CardReader => m_cardReader ?? throw new InvalidOperationException("Must connect to a reader first");

        private string m_ePaperUid;

        public event EventHandler<EPaperConnectedEventArgs> EPaperConnected;

        public NfcProgress Progress { get; }

        public NfcTransmissionStep CurrentStep => m_currentStep;

        public string EPaperUid => m_ePaperUid;

        /// <summary>
        /// Nothing in this class clears the flag, so after Cancel every send on this instance
        /// returns false.
        /// </summary>
        private bool _cancelled;

        // Contains UIDs to which we transmitted already
        private readonly HashSet<string> _transmittedToEpaperUids = new HashSet<string>();

        /// <summary>
        /// The image is split once and reused for every e-paper this instance serves.
        /// </summary>
        public NfcTransmitter(Bitmap bitmap)
        {
            _image = new NfcImage(bitmap);
            m_currentStep = NfcTransmissionStep.None;
            Progress = new NfcProgress();
        }

        public void ResetAlreadyTransmittedEPapers() => _transmittedToEpaperUids.Clear();

        public void Cancel() => _cancelled = true;

        public void WaitForEPaperAndTransmit(string readerName)
        {
            // The first transmit callback stores m_cardReader, and nothing here clears it, so a
            // later call on the same instance throws.
            if (m_cardReader != null)
            {
                throw new InvalidOperationException("Already connected to reader");
            }

            // Unresponsive-card errors are reported with a reconnect tip; other PC/SC errors are
            // reported without one.
            NfcConnector.WaitAndConnect(readerName, (reader, uid) =>
            {
                // The UID is never null here, because NfcConnector calls back only after a
                // non-null UID was read.
                if (_transmittedToEpaperUids.Contains(uid))
                {
                    Debug.WriteLine($"Already transmitted to e-Paper with UID {uid}");
                    return;
                }

                m_cardReader = reader;
                // The UID is stored and the event raised only when a handler is attached; Task.Run
                // runs that handler on the thread pool, concurrently with the transfer.
                if (EPaperConnected != null)
                {
                    m_ePaperUid = uid;
                    Task.Run(() => EPaperConnected.Invoke(this, new EPaperConnectedEventArgs(uid)));
                }

                // Only a fully successful transfer is recorded, so a failed or cancelled e-paper
                // is accepted again on its next insertion pair.
                if (TryTransmit())
                {
                    _transmittedToEpaperUids.Add(uid);
                }
            }, (ex) => Progress.FailedException(CurrentStep, ex, "Please unplug your NFC reader, plug it in again and restart CAT."), (ex) => Progress.FailedException(CurrentStep, ex));
        }

        private bool TryTransmit()
        {
            if (m_cardReader == null)
            {
                throw new InvalidOperationException("Must connect to a reader first");
            }

            // Starts or resumes the stopwatch; after a failure or Finished it was reset, so timing
            // restarts from zero.
            Progress.Start();

            // The step is set before each phase so that a failure reports it. It stays at the
            // failing step, and only a successful Finish resets it to None.
            m_currentStep = NfcTransmissionStep.Preparing;
            if (!Prepare())
            {
                return false;
            }

            m_currentStep = NfcTransmissionStep.SendingImage;
            if (!SendBitmap())
            {
                return false;
            }

            m_currentStep = NfcTransmissionStep.Finishing;
            if (!Finish())
            {
                return false;
            }

            return true;
        }

        private bool Prepare()
        {
            try
            {
                // These two commands expect the e-paper value 0xFFFF. A card removed during them
                // returns false without a report; a removal during later commands propagates to
                // NfcConnector, which ignores it.
                if (!SendCheckResultAndWait(0xFFFF, 10, 0xFF, 0xFE, 0xFA) ||
                    !SendCheckResultAndWait(0xFFFF, 10, 0xAE, 0x46, 0x49))
                {
                    return false;
                }
            }
            catch (RemovedCardException)
            {
                return false;
            }

            // The && operators short-circuit, so the first failing command stops the rest.
            return SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 10, 0xCD, 0x0D) &&
                            SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 10, 0xCD, 0x00) &&
                            SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 10, 0xCD, 0x01) &&
                            SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 10, 0xCD, 0x02) &&
                            SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 10, 0xCD, 0x03);
        }

        private bool SendBitmap()
        {
            return SendImageHalf(_image.FirstHalfPixels) &&
                   SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 30, 0xCD, 0x04) &&
                   SendImageHalf(_image.SecondHalfPixels);
        }

        /// <summary>
        /// Sends 50 chunks. Chunk i copies half[i*100..i*100+99] after the 3-byte prefix, so chunk
        /// 49 covers bytes 4900 to 4999, and a half shorter than 5000 bytes makes Array.Copy throw.
        /// AddHeader turns each 103-byte chunk into a 110-byte frame.
        /// </summary>
        private bool SendImageHalf(byte[] half)
        {
            for (int i = 0; i < 50; i++)
            {
                byte[] sendBuffer = new byte[100];
                sendBuffer = NfcUtils.AddPrefix(new byte[] { 0xCD, 0x05, 100 }, sendBuffer);
                Array.Copy(half, i * 100, sendBuffer, 3, 100);

                if (!SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 5, sendBuffer))
                {
                    return false;
                }
            }

            Thread.Sleep(30);
            return true;
        }

        private bool Finish()
        {
            // replace received image with new image
            if (!SendCheckResultAndWait(EXPECTED_NFC_CHIP_ERROR, 1000, 0xCD, 0x06))
            {
                return false;
            }

            // check refresh status
            while (true)
            {
                // Accepts 0xFF00 or 0x0000; 0x0000 means poll again after the 500 ms wait. The
                // loop has no count limit and ends only on 0xFF00, a failed check or Cancel.
                if (!SendAndCheckResult(new ushort[] { 0xFF00, 0x0000 }, 500, out ushort refreshStatus, 0xCD, 0x08))
                {
                    return false;
                }

                if (refreshStatus == 0xFF00)
                {
                    Progress.Finished();
                    m_currentStep = NfcTransmissionStep.None;
                    return true;
                }
            }
        }

        private bool SendCheckResultAndWait(ushort expectedResponse, int waitDuration, params byte[] sendBuffer)
        {
            return SendAndCheckResult(new[] { expectedResponse }, waitDuration, out _, sendBuffer);
        }

        /// <summary>
        /// Steps run in this order: cancel check, framing, send, progress count, empty-reply check,
        /// HandleError, then the wait. Progress is counted even for a reply that then fails, and
        /// the wait happens only on success.
        /// </summary>
        private bool SendAndCheckResult(ushort[] anyExpectedResponse, int waitDuration, out ushort responseCode, params byte[] sendBuffer)
        {
            if (_cancelled)
            {
                responseCode = 0;
                return false;
            }

            byte[] fullSendBuffer = NfcUtils.AddHeader(sendBuffer);
            byte[] response = NfcUtils.Send(CardReader, fullSendBuffer);
            Progress.MadeProgress();

            if (response.Length == 0)
            {
                Progress.FailedEmptyResponse(CurrentStep, fullSendBuffer);
                responseCode = 0;
                return false;
            }

            if (NfcUtils.HandleError(fullSendBuffer, response, Progress, CurrentStep, EXPECTED_NFC_CHIP_ERROR, anyExpectedResponse, EXPECTED_READER_ERROR, out responseCode))
            {
                // There was an error; NfcProgress.Failed* has already been called, we just cancel
                return false;
            }

            Thread.Sleep(waitDuration);
            return true;
        }
    }
}
