/*
 * Stands in for the USAePay payment engine (REST API v2, payment devices) on a loopback port,
 * answering what the ZalraVex.Mp200 driver sends, under any base path (e.g. /api/v2/).
 *
 * Every call carries Basic auth "sourcekey:s2/seed/hash", hash the hex SHA-256 of sourcekey + seed
 * + pin; an unknown source key or a wrong hash is refused with 401. Routes:
 *   GET    paymentengine/devices/{devicekey}   -> the device: status "connected", terminal_info
 *   POST   paymentengine/payrequests           {devicekey, command sale|refund, amount,
 *                                               amount_detail.tip, orderid} -> {key, status}
 *   GET    paymentengine/payrequests/{key}     -> {key, status, transaction, complete_date}
 *   DELETE paymentengine/payrequests/{key}     -> cancels an unfinished request
 * Rules: a DELETE ends an unfinished request "canceled"; otherwise an amount whose cents are 13
 * is declined; cents 99 stays "processing payment" for PendingSeconds, then ends "timeout"; any
 * other is approved for the amount. Each transaction gets the next reference number; approved
 * ones join the open batch (sequence 1). The card is the stand-in's own test Visa. Known keys
 * come from the cloud stand-in's data file (Locations[].UsaEpayCredentials and the devices'
 * DeviceKey).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UsaEpay
{
    /// <summary>
    /// Imitates the payment engine over HttpListener: a listening thread passes each call to the
    /// thread pool, and the maps of pins, device keys, requests and hold deadlines are shared, with
    /// request state read and changed under one lock. Unlike the real engine, no device or card is
    /// involved. A pay request only moves on when a GET or DELETE polls it, and that poll decides
    /// the result from the amount's cents and hands out the next reference number. Requests live
    /// only in memory.
    /// </summary>
    public class UsaEpayServer
    {
        public const int PendingSeconds = 30;

        private const string CardNumber = "4000xxxxxxxx0002";

        private readonly int _port;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _pins = new Dictionary<string, string>();
        private readonly HashSet<string> _deviceKeys = new HashSet<string>();
        private readonly Dictionary<string, JObject> _requests = new Dictionary<string, JObject>();
        private readonly Dictionary<string, DateTime> _pendingUntil = new Dictionary<string, DateTime>();
        private HttpListener _listener;
        private int _lastRequest;
        private int _lastRefNum = 3100000;
        private int _batchCount;

        public UsaEpayServer(int port, string dataFile)
        {
            _port = port;
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JToken location in data["Locations"] ?? new JArray())
            {
                foreach (JToken credentials in location["UsaEpayCredentials"] ?? new JArray())
                {
                    _pins[(string)credentials["SourceKey"]] = (string)credentials["Pin"];
                }
                foreach (JToken device in location["Configuration"]?["Devices"] ?? new JArray())
                {
                    if (!string.IsNullOrEmpty((string)device["DeviceKey"]))
                    {
                        _deviceKeys.Add((string)device["DeviceKey"]);
                    }
                }
            }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            JObject reply;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                int at = path.IndexOf("paymentengine/", StringComparison.Ordinal);
                string[] route = at < 0 ? new string[0] : path.Substring(at).Trim('/').Split('/');
                string method = context.Request.HttpMethod;
                if (!Authorized(context.Request.Headers["Authorization"]))
                {
                    status = 401;
                    reply = Error("Invalid source key or pin");
                }
                else if (route.Length == 3 && route[1] == "devices" && method == "GET")
                {
                    reply = _deviceKeys.Contains(route[2]) ? Device(route[2]) : Error("Device not found");
                    status = _deviceKeys.Contains(route[2]) ? 200 : 404;
                }
                else if (route.Length == 2 && route[1] == "payrequests" && method == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        reply = PayRequest(JObject.Parse(reader.ReadToEnd()));
                    }
                    status = reply["error"] == null ? 200 : 400;
                }
                else if (route.Length == 3 && route[1] == "payrequests" && (method == "GET" || method == "DELETE"))
                {
                    reply = Follow(route[2], method == "DELETE");
                    status = reply["error"] == null ? 200 : 404;
                }
                else
                {
                    status = 404;
                    reply = Error("Unknown route " + method + " " + path);
                }
            }
            catch (Exception e)
            {
                status = e is JsonException ? 400 : 500;
                reply = Error(e.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the caller went away: a thread-pool exception would end the whole process
            }
        }

        private bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic "))
            {
                return false;
            }
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', '/');
            }
            catch (FormatException)
            {
                return false;
            }
            string pin;
            if (parts.Length != 4 || parts[1] != "s2" || !_pins.TryGetValue(parts[0], out pin))
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            {
                return parts[3] == string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + parts[2] + pin)).Select(b => b.ToString("x2")));
            }
        }

        private static JObject Device(string key)
        {
            return new JObject
            {
                ["type"] = "device",
                ["key"] = key,
                ["name"] = "MP200",
                ["status"] = "connected",
                ["terminal_info"] = new JObject { ["make"] = "Castles", ["model"] = "MP200", ["serial"] = "MP200-" + key.Substring(key.Length - 4) },
            };
        }

        private JObject PayRequest(JObject body)
        {
            decimal amount;
            string command = (string)body["command"];
            if (!_deviceKeys.Contains((string)body["devicekey"] ?? string.Empty))
            {
                return Error("Device not found");
            }
            if (command != "sale" && command != "refund")
            {
                return Error("Unsupported command " + command);
            }
            if (!decimal.TryParse((string)body["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                return Error("Invalid amount");
            }
            lock (_lock)
            {
                string key = $"pr_{++_lastRequest:D8}";
                var request = new JObject { ["type"] = "request", ["key"] = key, ["status"] = "sent to device", ["body"] = body };
                _requests[key] = request;
                int cents = (int)(amount * 100 % 100);
                _pendingUntil[key] = cents == 99 ? DateTime.UtcNow.AddSeconds(PendingSeconds) : DateTime.MinValue;
                return Public(request);
            }
        }

        /// <summary>
        /// The request as it stands now (completing it when its time has come), or canceled on a DELETE.
        /// </summary>
        private JObject Follow(string key, bool cancel)
        {
            lock (_lock)
            {
                JObject request;
                if (!_requests.TryGetValue(key, out request))
                {
                    return Error("Request not found");
                }
                if (request["complete_date"] == null)
                {
                    if (cancel)
                    {
                        Complete(request, "canceled", null);
                    }
                    else if (DateTime.UtcNow < _pendingUntil[key])
                    {
                        request["status"] = "processing payment";
                    }
                    else if (_pendingUntil[key] != DateTime.MinValue)
                    {
                        Complete(request, "timeout", null);
                    }
                    else
                    {
                        Complete(request, "transaction complete", Transaction((JObject)request["body"]));
                    }
                }
                return Public(request);
            }
        }

        private static void Complete(JObject request, string status, JObject transaction)
        {
            request["status"] = status;
            request["transaction"] = transaction;
            request["complete_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private JObject Transaction(JObject body)
        {
            decimal amount = decimal.Parse((string)body["amount"], CultureInfo.InvariantCulture);
            bool approved = (int)(amount * 100 % 100) != 13;
            string refNum = (++_lastRefNum).ToString(CultureInfo.InvariantCulture);
            _batchCount += approved ? 1 : 0;
            return new JObject
            {
                ["type"] = "transaction",
                ["refnum"] = refNum,
                ["result_code"] = approved ? "A" : "D",
                ["result"] = approved ? "Approved" : "Declined",
                ["authcode"] = approved ? refNum.Substring(refNum.Length - 6) : string.Empty,
                ["creditcard"] = new JObject { ["number"] = CardNumber, ["type"] = "Visa", ["entry_mode"] = "Card Present, Chip Read" },
                ["avs"] = new JObject { ["result_code"] = "YYY", ["result"] = "Address: Match & 5 Digit Zip: Match" },
                ["cvc"] = new JObject { ["result_code"] = "P", ["result"] = "Not Processed" },
                ["batch"] = new JObject { ["type"] = "batch", ["sequence"] = "1", ["transactions"] = _batchCount },
                ["auth_amount"] = approved ? (string)body["amount"] : "0.00",
                ["amount_detail"] = new JObject { ["tip"] = (string)body["amount_detail"]?["tip"] ?? "0.00" },
                ["trantype"] = (string)body["command"] == "sale" ? "Credit Card Sale" : "Credit Card Refund",
                ["orderid"] = body["orderid"],
            };
        }

        /// <summary>
        /// The request without the body it was created from.
        /// </summary>
        private static JObject Public(JObject request)
        {
            var copy = (JObject)request.DeepClone();
            copy.Remove("body");
            return copy;
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = message };
        }
    }
}
