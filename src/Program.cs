/*
 * Runs the server from the command line. The first argument sets the port (8080 if absent) and a
 * second one sets the flight-plan folder. The provider is opened into the host's FSData and a
 * RequestServer starts on every interface. Main then blocks on the stopped event until Enter,
 * Ctrl+C or a port error sets it, then calls Stop and close and returns exitCode.
 */
using System;
using System.Net;
using System.Threading;

namespace RemoteFlightServer
{
    // The console host: shows the server's messages and ends the program when the port cannot be opened.
    public class ConsoleHost : IServerHost
    {
        public const string Version = "1.0";
        public FSData fs { get; } = new FSData();
        public RequestServer server;
        public int exitCode = 0;
        public readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public void displayText(string msg)
        {
            Console.WriteLine(msg);
        }

        public void stopServerSafe()
        {
            server.Stop();
        }

        public void showPortError(int port)
        {
            Console.WriteLine("Port " + port + " could not be opened (in use)");
            exitCode = 1;
            // Releases Main's wait, so Main shuts down and returns the exit code 1 set above.
            stopped.Set();
        }

        public static int Main(string[] args)
        {
            // int.Parse throws on a non-numeric first argument.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            if (args.Length > 1)
            {
                FPLFactory.folder = args[1];
            }
            ConsoleHost host = new ConsoleHost();
            FSUIPCProvider.open(host.fs);
            host.server = new RequestServer(host, Version);
            host.server.Start(IPAddress.Any, port);
            Console.WriteLine("RemoteFlight Server " + Version + " on port " + port + "; press Enter to stop");

            // Cancelling the Ctrl+C keeps the process alive, so the shutdown steps after WaitOne
            // still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; host.stopped.Set(); };
            Thread input = new Thread(() => { Console.ReadLine(); host.stopped.Set(); });
            // As a background thread, a still-blocked ReadLine does not keep the process alive
            // once Main returns.
            input.IsBackground = true;
            input.Start();
            host.stopped.WaitOne();

            host.server.Stop();
            FSUIPCProvider.close();
            return host.exitCode;
        }
    }
}
