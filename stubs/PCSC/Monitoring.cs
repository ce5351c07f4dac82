// Stand-in for PCSC (not served): the card monitor. Without a reader no card is ever inserted.
using System;

namespace PCSC.Monitoring
{
    public class CardStatusEventArgs : EventArgs
    {
    }

    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<CardStatusEventArgs> CardInserted;

        bool Monitoring { get; }

        void Start(string readerName);
    }

    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new NoReaderMonitor();

        private class NoReaderMonitor : ISCardMonitor
        {
            public event EventHandler<CardStatusEventArgs> CardInserted;

            public bool Monitoring { get; private set; }

            /// <summary>
            /// Ignores the reader name; PCSC's monitor watches that reader.
            /// </summary>
            public void Start(string readerName) => Monitoring = true;

            public void Dispose()
            {
                Monitoring = false;
                CardInserted = null;
            }
        }
    }
}
