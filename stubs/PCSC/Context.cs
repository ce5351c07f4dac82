// Stand-in for PCSC (not served): the smart-card context. No reader service is present, so it finds no reader.
using System;
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope
    {
        User
    }

    public enum SCardShareMode
    {
        Shared
    }

    public enum SCardProtocol
    {
        Any
    }

    public interface ICardReader : IDisposable
    {
        /// <summary>Sends a control code with the buffer to the reader; returns the number of bytes written to receiveBuffer.</summary>
        int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer);
    }

    public interface ISCardContext
    {
        string[] GetReaders();

        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new NoReaderContext();

        private class NoReaderContext : ISCardContext
        {
            public string[] GetReaders() => Array.Empty<string>();

            public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
            {
                throw new ReaderUnavailableException($"Reader \"{readerName}\" is not available: no smart-card reader service (PCSC stand-in).");
            }
        }
    }
}
