// Stand-in for Microsoft.Shell's SingleInstance (not served): the first instance owns a named mutex and listens on a
// named pipe; a later instance sends its command line there and is told to end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _singleInstanceMutex;

        /// <summary>True for the first instance; otherwise hands this command line to the first one and returns false.</summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            _singleInstanceMutex = new Mutex(true, applicationIdentifier, out bool firstInstance);
            if (firstInstance)
            {
                new Thread(() => ListenForCommandLines(applicationIdentifier)) { IsBackground = true, Name = "SingleInstance" }.Start();
            }
            else
            {
                SignalFirstInstance(applicationIdentifier, Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        private static void ListenForCommandLines(string pipeName)
        {
            while (true)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        var reader = new BinaryReader(server);
                        var args = new List<string>();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }

                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (IOException ex)
                {
                    Debug.WriteLine("SingleInstance: reading a command line failed: " + ex.Message);
                }
            }
        }

        private static void SignalFirstInstance(string pipeName, IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    var writer = new BinaryWriter(client);
                    writer.Write(args.Count);
                    foreach (string arg in args)
                    {
                        writer.Write(arg);
                    }

                    writer.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                Debug.WriteLine("SingleInstance: handing the command line to the first instance failed: " + ex.Message);
            }
        }
    }
}
