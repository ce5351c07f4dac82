/*
 * Prefixes each message written through this trace listener with the local time in round-trip
 * ("o") format and ": ", so every entry in the target file or stream is timestamped. If the
 * underlying writer throws, the message and the exception text go to the console and the exception
 * does not reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AppStub
{
    public class
    DateTimeTextWriterTraceListener
        :
        TextWriterTraceListener
    {
        public
        DateTimeTextWriterTraceListener(
            string
            fname
        )
            : base(fname)
        {
        }

        public
        DateTimeTextWriterTraceListener(
            Stream
            stream
        )
            : base(stream)
        {
        }

        public
        override
        void
        Write(
            string
            message
        )
        {
            try
            {
                // Each call is stamped on its own, so a line assembled from several Write calls
                // carries several timestamps.
                base.Write(
                    DateTime.Now.ToString(@"o")
                    + ": "
                    + message
                );
            }
            catch (Exception ex)
            {
                // Swallowing here keeps a broken log target from throwing into Debug.WriteLine
                // callers on any thread.
                Console.WriteLine(message);
                Console.WriteLine(ex.ToString());
            }
        }

        public
        override
        void
        WriteLine(
            string
            message
        )
        {
            try
            {
                base.WriteLine(
                    DateTime.Now.ToString(@"o")
                    + ": "
                    + message
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine(message);
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
