/*
 * Frames commands for the reader and parses its fixed-layout replies. AddHeader prepends a header
 * whose length byte counts the payload plus two. Send issues the frame through a reader control
 * call and trims the reply. HandleError splits the reply into chip, e-paper and reader codes and
 * reports the first mismatch to NfcProgress.
 */
using System;
using System.Linq;
using PrinoVan.Enums;
using PCSC;

namespace PrinoVan.Service.Nfc
{
    internal static class NfcUtils
    {
        private const int DEFAULT_RESPONSE_BUFFER_SIZE = 7;

        public static byte[] AddHeader(byte[] buffer)
        {
            // For example, a 2-byte payload gives length byte 4 and a 9-byte frame; a payload over
            // 253 bytes would wrap the byte cast.
            byte[] header = { 0xFF, 0x00, 0x00, 0x00, (byte)(buffer.Length + 2), 0xD4, 0x42 };
            return AddPrefix(header, buffer);
        }

        public static byte[] AddPrefix(byte[] prefix, byte[] buffer)
        {
            byte[] result = new byte[prefix.Length + buffer.Length];
            Array.Copy(prefix, result, prefix.Length);
            Array.Copy(buffer, 0, result, prefix.Length, buffer.Length);
            return result;
        }

        /// <summary>
        /// Checks the chip code, then the e-paper code, then the reader code, reports only the
        /// first mismatch and returns true. The out value is always the parsed e-paper code, which
        /// is 0 when the chip code is non-zero.
        /// </summary>
        public static bool HandleError(byte[] sendBuffer, byte[] response, NfcProgress progress, NfcTransmissionStep step, byte expectedNfcChipError, ushort[] anyExpectedEPaperReturnValue, ushort expectedReaderError, out ushort actualEPaperError)
        {
            ExtractErrorsFromResponse(response, out byte nfcChipError, out ushort ePaperError, out ushort readerError);
            if (nfcChipError != expectedNfcChipError)
            {
                progress.FailedWrongNfcChipError(step, sendBuffer, expectedNfcChipError, nfcChipError);
                actualEPaperError = ePaperError;
                return true;
            }

            if (!anyExpectedEPaperReturnValue.Any(x => x == ePaperError))
            {
                progress.FailedWrongEPaperError(step, sendBuffer, anyExpectedEPaperReturnValue, ePaperError);
                actualEPaperError = ePaperError;
                return true;
            }

            if (readerError != expectedReaderError)
            {
                progress.FailedWrongReaderError(step, sendBuffer, expectedReaderError, readerError);
                actualEPaperError = ePaperError;
                return true;
            }

            actualEPaperError = ePaperError;
            return false;
        }

        public static void ExtractErrorsFromResponse(byte[] response, out byte nfcChipError, out ushort ePaperError, out ushort readerError)
        {
            // A zero chip byte needs 7 reply bytes, and any other value needs 5, or indexing
            // throws. For example, the bytes .., .., 00, FF, 00, 90, 00 give chip 0, e-paper
            // 0xFF00 and reader 0x9000.
            nfcChipError = response[2];
            if (nfcChipError == 0)
            {
                // success at data link level
                // there is a potential error below (the e-Paper)
                ePaperError = ToUShort(response[3], response[4]);
                readerError = ToUShort(response[5], response[6]);
            }
            else
            {
                // there is an error at data link level
                ePaperError = 0;
                readerError = ToUShort(response[3], response[4]);
            }
        }

        private static ushort ToUShort(byte b1, byte b2)
        {
            // Big-endian: 0x12 and 0x34 give 0x1234.
            return (ushort)((b1 << 8) | b2);
        }

        public static string ToHex(ushort value)
        {
            // For example, 0x9000 gives "90-00".
            byte[] bytes = { (byte)(value >> 8), (byte)value };
            return BitConverter.ToString(bytes);
        }

        private static uint SCARD_CTL_CODE(int code)
        {
            // For example, 3500 shifted left by 2 is 14000 (0x36B0), so the code is 0x003136B0.
            return 0x00310000u | ((uint)code << 2);
        }

        public static byte[] Send(ICardReader cardReader, byte[] sendBuffer, int responseBufferSize = DEFAULT_RESPONSE_BUFFER_SIZE)
        {
            byte[] response = new byte[responseBufferSize];
            // Control returns the number of reply bytes written; zero gives an empty array, and
            // any other count trims the buffer to that length.
            int responseLength = cardReader.Control(new IntPtr((int)SCARD_CTL_CODE(3500)), sendBuffer, response);
            if (responseLength == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] returnResponse = new byte[responseLength];
            Array.Copy(response, returnResponse, responseLength);
            return returnResponse;
        }
    }
}
