// Stand-in for a point-of-sale client of the cloud: connects to the hub DeviceHub, sends one request
// to a controller and prints every reply until a result comes or the time-out passes.
namespace Cloud
{
    using System;
    using System.Threading;
    using Microsoft.AspNet.SignalR.Client;
    using Newtonsoft.Json.Linq;

    public static class Pos
    {
        public static int Run(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: mono Cloud.exe pos <hubUrl e.g. http://localhost:54769/> <controller Configuration Id> '<request json>' [timeoutSeconds=60]");
                return 2;
            }

            var timeout = TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 60);
            var resultReceived = new ManualResetEvent(false);

            using (var connection = new HubConnection(args[0]))
            {
                var hub = connection.CreateHubProxy("DeviceHub");
                hub.On<string, string>("send", (from, msg) =>
                {
                    Console.WriteLine("send from {0}: {1}", from, msg);
                    if (ActionOf(msg) == "Result")
                    {
                        resultReceived.Set();
                    }
                });

                connection.Start().Wait();
                Console.WriteLine("Connected as {0}; sending to {1}: {2}", connection.ConnectionId, args[1], args[2]);
                hub.Invoke("Send", args[1], args[2]).Wait();

                if (resultReceived.WaitOne(timeout))
                {
                    return 0;
                }

                Console.WriteLine("No result within {0} seconds.", timeout.TotalSeconds);
                return 1;
            }
        }

        private static string ActionOf(string msg)
        {
            try
            {
                return (string)JObject.Parse(msg)["Action"];
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
