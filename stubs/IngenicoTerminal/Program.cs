/*
 * Stands in for an Ingenico iCT250 payment terminal: runs IngenicoTerminalServer on the loopback
 * port given on the command line until Enter is pressed or the process is stopped.
 */
using System;
using System.Threading;

namespace IngenicoTerminal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: IngenicoTerminal.exe PORT");
                return 2;
            }

            var server = new IngenicoTerminalServer(port);
            server.Start();
            Console.WriteLine("iCT250 stand-in listening on 127.0.0.1:{0} (cents .05 decline, cents .09 wait {1} s for a cancel)", port, IngenicoTerminalServer.CardWaitSeconds);

            // Without a console (run in the background) ReadLine returns null at once: then wait
            // until the process is stopped.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }

            server.Stop();
            return 0;
        }
    }
}
