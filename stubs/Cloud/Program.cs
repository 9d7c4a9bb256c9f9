// Stand-in for the cloud (its SignalR hub DeviceHub, its HTTP API and the transaction log TSL/VTS),
// and, with the `pos` command, for a point-of-sale client of the cloud.
namespace Cloud
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "pos")
            {
                return Pos.Run(args.Skip(1).ToArray());
            }

            var cloudPort = args.Length > 0 ? int.Parse(args[0]) : 54769;
            var tslPort = args.Length > 1 ? int.Parse(args[1]) : 8811;
            var dataFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

            using (new CloudServer().Start(cloudPort, tslPort, dataFile))
            {
                Console.WriteLine("Cloud: hub and API on http://localhost:{0}/, TSL and VTS on http://localhost:{1}/, data {2}", cloudPort, tslPort, dataFile);
                Console.WriteLine("usage: mono Cloud.exe [cloudPort=54769] [tslPort=8811] [data.json] | mono Cloud.exe pos <hubUrl> <controllerId> '<request json>' [timeoutSeconds=60]");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
