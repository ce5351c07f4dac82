/*
 * Wraps a shared, user-scoped PC/SC context and card monitor. GetAvailableReaders lists readers
 * and rebuilds the context once on failure. WaitAndConnect pairs card insertions: the first reads
 * the tag UID, and the second hands the reader and that UID to the caller. CancelWait stops the
 * wait by replacing the monitor, which drops the handlers added to it.
 */
using System;
using PCSC;
using PCSC.Monitoring;
using PCSC.Exceptions;

namespace PrinoVan.Service.Nfc
{
    public static class NfcConnector
    {
        private static ISCardContext Context { get; set; } = ContextFactory.Instance.Establish(SCardScope.User);

        private static ISCardMonitor Monitor { get; set; } = MonitorFactory.Instance.Create(SCardScope.User);

        public static string[] GetAvailableReaders()
        {
            try
            {
                // On a PCSCException the old context is disposed, a new one is established and the
                // call is retried once; a second failure propagates.
                return Context.GetReaders();
            }
            catch (PCSCException)
            {
                (Context as IDisposable)?.Dispose();
                Context = ContextFactory.Instance.Establish(SCardScope.User);
                return Context.GetReaders();
            }
        }

        public static void WaitAndConnect(string readerName, Action<ICardReader, string> transmit, Action<UnresponsiveCardException> unresponsiveCardExceptionCaught, Action<PCSCException> pcscExceptionCaught)
        {
            // Only one wait may run at a time; handlers accumulate on the current Monitor until
            // CancelWait replaces it.
            if (IsMonitoring())
            {
                throw new InvalidOperationException("Already monitoring");
            }

            // Shared by all events of this wait: null means the next insertion reads the UID, and
            // non-null means it triggers transmit. If GetUid returns null, the state stays null
            // and the next insertion reads again.
            string firstSwitchPosition = null;
            Monitor.CardInserted += (object s, CardStatusEventArgs e) =>
            {
                try
                {
                    // Each event opens a fresh shared connection that is disposed when the using
                    // block ends, so transmit must finish its reader work before returning.
                    using (ICardReader cardReader = Context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                    {
                        if (firstSwitchPosition == null)
                        {
                            // Card was turned on
                            firstSwitchPosition = GetUid(cardReader);
                        }
                        else
                        {
                            string uid = firstSwitchPosition;
                            firstSwitchPosition = null;
                            transmit.Invoke(cardReader, uid);
                        }
                    }
                }
                catch (UnresponsiveCardException ex)
                {
                    unresponsiveCardExceptionCaught.Invoke(ex);
                }
                catch (RemovedCardException)
                {
                    // Do nothing
                }
                catch (ReaderUnavailableException)
                {
                    // Ignore this exception because we might use different cards to print
                }
                catch (PCSCException ex)
                {
                    // Catches any PCSCException not handled above. Removed-card and
                    // unavailable-reader errors are swallowed and leave the pending UID as it is.
                    pcscExceptionCaught.Invoke(ex);
                }
            };

            Monitor.Start(readerName);
        }

        private static string GetUid(ICardReader reader)
        {
            byte[] sendBuffer = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            byte[] response = NfcUtils.Send(reader, sendBuffer, 10);
            // A reply shorter than 9 bytes yields null. Otherwise the last two bytes are dropped
            // and the rest is formatted as dash-separated hex, so 9 bytes give 7 pairs such as
            // 01-02-03-04-05-06-07.
            if (response.Length < 9)
            {
                return null;
            }

            return BitConverter.ToString(response, 0, response.Length - 2);
        }

        public static void CancelWait()
        {
            // Does nothing when no wait is active.
            if (IsMonitoring())
            {
                Monitor.Dispose();

                // Dispose ends the IMonitor so we reinstantiate it:
                Monitor = MonitorFactory.Instance.Create(SCardScope.User);
            }
        }

        public static bool IsMonitoring() => Monitor.Monitoring;
    }
}
