/*
 * Stands in for a PAX device (the MT30S signature pad and the S80 terminal): runs PaxTerminalServer
 * on the loopback port given on the command line until Enter is pressed or the process is stopped.
 * Usage: PaxTerminal.exe PORT [--no-signature]
 */
using System;
using System.Linq;
using System.Threading;

namespace PaxTerminal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Usage: PaxTerminal.exe PORT [--no-signature]");
                return 1;
            }

            var server = new PaxTerminalServer(port) { NoSignature = args.Contains("--no-signature") };
            server.Start();
            Console.WriteLine("PAX terminal stand-in listening on 127.0.0.1:{0}", port);

            // Without a console (started in the background) ReadLine returns null at once: sleep then.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);

            server.Stop();
            return 0;
        }
    }
}
