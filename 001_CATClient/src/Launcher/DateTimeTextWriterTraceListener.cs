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
            x
        )
        {
            try
            {
                base.Write(
                    DateTime.Now.ToString(@"o")
                    + ": "
                    + x
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine(x);
                Console.WriteLine(ex.ToString());
            }
        }

        public
        override
        void
        WriteLine(
            string
            x
        )
        {
            try
            {
                base.WriteLine(
                    DateTime.Now.ToString(@"o")
                    + ": "
                    + x
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine(x);
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
