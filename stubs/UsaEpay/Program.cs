/*
 * Stands in for the USAePay payment engine: runs UsaEpayServer on the loopback port given on the
 * command line, with the keys of the cloud stand-in's data file (the copy beside it unless one is
 * given), until Enter is pressed or the process is stopped.
 */
using System;
using System.IO;
using System.Threading;

namespace UsaEpay
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: UsaEpay.exe PORT [data.json]");
                return 2;
            }

            var server = new UsaEpayServer(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            server.Start();
            Console.WriteLine("USAePay engine stand-in on http://localhost:{0}/api/v2/ (cents .13 decline, cents .99 pending {1} s for a cancel)", port, UsaEpayServer.PendingSeconds);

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
