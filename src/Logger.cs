/*
 * Appends timestamped lines to RemoteFlightServer.log, relative to the working directory. The lock
 * keeps concurrent callers' lines from interleaving.
 */
using System;
using System.IO;

namespace RemoteFlightServer
{
    public static class Logger
    {
        private static readonly object sync = new object();

        public static void Log(string msg)
        {
            lock (sync)
            {
                File.AppendAllText("RemoteFlightServer.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
            }
        }
    }
}
