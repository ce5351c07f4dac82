// Stand-in for PCSC (not served): the reader exceptions the code catches.
using System;

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message)
            : base(message)
        {
        }
    }

    public class ReaderUnavailableException : PCSCException
    {
        public ReaderUnavailableException(string message)
            : base(message)
        {
        }
    }

    public class RemovedCardException : PCSCException
    {
        public RemovedCardException(string message)
            : base(message)
        {
        }
    }

    public class UnresponsiveCardException : PCSCException
    {
        public UnresponsiveCardException(string message)
            : base(message)
        {
        }
    }
}
