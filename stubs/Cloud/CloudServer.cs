// Stand-in for the cloud's servers: hosts the hub DeviceHub and the cloud API on the cloud port, the
// transaction log (TSL) and VTS API on the TSL port, and keeps the data they answer from: the
// locations read from the data file and what was posted since.
namespace Cloud
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.AspNet.SignalR;
    using Microsoft.Owin;
    using Microsoft.Owin.Hosting;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Owin;

    public class CloudServer : IDisposable
    {
        private readonly List<IDisposable> _hosts = new List<IDisposable>();

        /// <summary>The data file: Locations (LocationId, Configuration, CloseBatchSettings, UsaEpayCredentials), VtsLocations, RefuseTransactions.</summary>
        public JObject Data { get; private set; }

        /// <summary>While set, the TSL refuses to begin or to record transactions, as it does when it is down for them.</summary>
        public bool RefuseTransactions { get; set; }

        /// <summary>Every transaction result recorded: {Id, Port, CreatedOn, Result (as posted)}.</summary>
        public List<JObject> Results { get; } = new List<JObject>();

        /// <summary>The ids handed out by /Transaction/Begin: {TransactionId, ExternalTransactionId, InitialDate}.</summary>
        public List<JObject> Begun { get; } = new List<JObject>();

        public List<JObject> ClosedBatches { get; } = new List<JObject>();

        public List<string> Heartbeats { get; } = new List<string>();

        /// <summary>Hub connection id to its UserName header ("" for none).</summary>
        public ConcurrentDictionary<string, string> Connections { get; } = new ConcurrentDictionary<string, string>();

        public CloudServer Start(int cloudPort, int tslPort, string dataFile)
        {
            Data = JObject.Parse(File.ReadAllText(dataFile));
            RefuseTransactions = (bool?)Data["RefuseTransactions"] ?? false;

            var resolver = new DefaultDependencyResolver();
            resolver.Register(typeof(DeviceHub), () => new DeviceHub(this));
            var cloudApi = new CloudApi(this, false);
            var tslApi = new CloudApi(this, true);

            _hosts.Add(WebApp.Start(Options(cloudPort), app =>
            {
                app.Use((context, next) => Normalise(context, next));
                app.MapSignalR(new HubConfiguration { Resolver = resolver });
                app.Run(cloudApi.Handle);
            }));
            _hosts.Add(WebApp.Start(Options(tslPort), app =>
            {
                app.Use((context, next) => Normalise(context, next));
                app.Run(tslApi.Handle);
            }));
            return this;
        }

        public void Dispose()
        {
            _hosts.ForEach(h => h.Dispose());
            _hosts.Clear();
        }

        public JObject FindLocation(string locationId)
        {
            return Locations().FirstOrDefault(l => string.Equals((string)l["LocationId"], locationId, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<JObject> Locations()
        {
            return (Data["Locations"] as JArray ?? new JArray()).OfType<JObject>();
        }

        public static void Print(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public static string Short(string text)
        {
            text = (text ?? string.Empty).Replace(Environment.NewLine, " ");
            return text.Length > 200 ? text.Substring(0, 200) + "..." : text;
        }

        public static string ToJson(object value)
        {
            // JavaScriptSerializer, the clients' reader, takes dates as "\/Date(ms)\/" (UTC).
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            });
        }

        private static StartOptions Options(int port)
        {
            var options = new StartOptions();
            options.Urls.Add(string.Format("http://localhost:{0}/", port));
            options.Urls.Add(string.Format("http://127.0.0.1:{0}/", port));
            return options;
        }

        // ServiceClient joins its BaseUrl and endpoint with "/", so paths may come with "//".
        private static System.Threading.Tasks.Task Normalise(IOwinContext context, Func<System.Threading.Tasks.Task> next)
        {
            context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value, "/{2,}", "/"));
            return next();
        }
    }
}
