// Stand-in for PCSC (not served): the reader exceptions the code catches.
using System;

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(SCardError error, string message)
            : base(message)
        {
            SCardError = error;
        }

        public SCardError SCardError { get; }
    }

    public class ReaderUnavailableException : PCSCException
    {
        public ReaderUnavailableException(SCardError error, string message)
            : base(error, message)
        {
        }
    }

    public class RemovedCardException : PCSCException
    {
        public RemovedCardException(SCardError error, string message)
            : base(error, message)
        {
        }
    }

    public class UnresponsiveCardException : PCSCException
    {
        public UnresponsiveCardException(SCardError error, string message)
            : base(error, message)
        {
        }
    }
}
