/*
 * Drives an MP200 terminal through the USAePay payment engine (REST API v2). The device's source
 * key and pin come from the cloud (ServiceLayer.GetUsaEpayCredentials); each call carries them as
 * Basic auth (source key : "s2/" seed "/" SHA-256 of key + seed + pin). A sale or return is a pay
 * request for the device's DeviceKey (POST paymentengine/payrequests), followed (GET) until the
 * engine says it is over, and reported on the MessageBus as Mp200Response, filled from the
 * engine's transaction; a DeviceSoftwareCancel or DeviceAbortCurrent for this device meanwhile
 * cancels the pay request (DELETE). Connection and state are the engine's record of the device
 * (GET paymentengine/devices/{DeviceKey}). What the engine does not offer for a device (text,
 * reboot, forms, a signature on request, other transaction types) is said in
 * ResultsFields.ResultMessage. The engine's base URL is the appSettings value "UsaEpayBaseUrl";
 * without it, USAePay's sandbox in test mode, else production.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HardwareLibrary;
using Implementations;
using Messaging;
using Messaging.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalraVex.Interface;

namespace ZalraVex.Mp200
{
    /// <summary>
    /// MP200 payment terminal, run by the USAePay payment engine.
    /// </summary>
    public class Mp200 : IRemoteDevice
    {
        private const string SandboxUrl = "https://sandbox.usaepay.com/api/v2/";
        private const string ProductionUrl = "https://secure.usaepay.com/api/v2/";
        private const int PollMilliseconds = 500;

        /// <summary>
        /// Pay request states after which the engine does no more with it.
        /// </summary>
        private static readonly string[] Over = { "transaction complete", "transaction failed", "canceled", "timeout", "error" };

        private readonly Device _device;
        private readonly string _from;
        private readonly EasyIntegrator _ei;
        private UsaEpayCredentials _credentials;
        private string _serialNumber = string.Empty;

        public Mp200(Device device, string from, EasyIntegrator ei)
        {
            _device = device;
            _from = from;
            _ei = ei;
            DeviceId = device.Id;
        }

        public string DeviceName => _device.DeviceName;

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public Guid DeviceId { get; set; }

        /// <summary>
        /// The engine knows the device.
        /// </summary>
        public bool CheckConnection()
        {
            return EngineDevice() != null;
        }

        /// <summary>
        /// The engine has the device connected.
        /// </summary>
        public bool IsActive()
        {
            JObject device = EngineDevice();
            if (device == null || (string)device["status"] == "connected")
            {
                return device != null;
            }
            _ei.ResultsFields.ResultMessage = $"The MP200 is {device["status"]} at the USAePay payment engine.";
            return false;
        }

        /// <summary>
        /// The engine keeps the device's connection: online, the MP200 is the integrator's device.
        /// </summary>
        public void Online()
        {
            _ei.TheDevice = this;
        }

        public void RequestSignature()
        {
            _ei.ResultsFields.ResultMessage = "The USAePay payment engine cannot capture a signature on the MP200 on request.";
            MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
        }

        public bool Reboot()
        {
            _ei.ResultsFields.ResultMessage = "The USAePay payment engine cannot reboot the MP200.";
            return false;
        }

        public bool DisplayText(string text)
        {
            _ei.ResultsFields.ResultMessage = "The USAePay payment engine cannot show text on the MP200.";
            return false;
        }

        public void ShowForm()
        {
            _ei.ResultsFields.ResultMessage = "The USAePay payment engine cannot show a form on the MP200.";
            if (_ei.FormFields != null)
            {
                _ei.FormFields.Result = 0;
            }
        }

        /// <summary>
        /// Runs a sale or return on the device through the engine and sends its Mp200Response.
        /// </summary>
        public void DoTransaction(TransactionDetails origTransDetails)
        {
            ITransFields fields = _ei.TransFields;
            string command = Trans.IsSale(fields.TransType) ? "sale" : fields.TransType == "CreditReturn" ? "refund" : null;
            if (command == null)
            {
                _ei.ResultsFields.ResultMessage = $"The USAePay payment engine does not run {fields.TransType} on the MP200.";
                MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
                return;
            }

            JObject request = Call("POST", "paymentengine/payrequests", new JObject
            {
                ["devicekey"] = _device.DeviceKey,
                ["command"] = command,
                ["amount"] = Dollars(fields.AmountTotal),
                ["amount_detail"] = new JObject { ["tip"] = Dollars(fields.AmountTip) },
                ["orderid"] = UniqueTransId ?? string.Empty,
            });
            string key = (string)request?["key"];
            request = DeviceCancel.While(this, () => Cancel(key), () =>
            {
                while (request != null && !Over.Contains((string)request["status"]))
                {
                    Thread.Sleep(PollMilliseconds);
                    request = Call("GET", "paymentengine/payrequests/" + key);
                }
                return request;
            });

            if (request == null)
            {
                MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
                return;
            }

            JObject transaction = request["transaction"] as JObject;
            Mp200Response response = NewResponse((string)transaction?["result"] ?? (string)request["status"]);
            response.ResultStatus = (string)transaction?["result_code"] == "A";
            response.AuthCode = (string)transaction?["authcode"];
            response.AuthAmount = Cents((string)transaction?["auth_amount"]);
            response.MaskedAccountNum = (string)transaction?["creditcard"]?["number"];
            response.CardType = (string)transaction?["creditcard"]?["type"];
            response.CardEntryMode = (string)transaction?["creditcard"]?["entry_mode"];
            response.AvsResponseCode = (string)transaction?["avs"]?["result_code"];
            response.AvsResponseText = (string)transaction?["avs"]?["result"];
            response.CvResponseCode = (string)transaction?["cvc"]?["result_code"];
            response.CvResponseText = (string)transaction?["cvc"]?["result"];
            response.RefNum = (string)transaction?["refnum"];
            response.BatchNumber = (string)transaction?["batch"]?["sequence"];
            response.TipAmount = (string)transaction?["amount_detail"]?["tip"];
            DateTime completed;
            if (DateTime.TryParseExact((string)request["complete_date"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out completed))
            {
                response.Timestamp = completed.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }
            _ei.ResultsFields.ResultMessage = response.ResultText;
            MessageBus.Send(response);
        }

        /// <summary>
        /// The engine's record of the device (its status and terminal_info); keeps its serial number for the results.
        /// </summary>
        private JObject EngineDevice()
        {
            JObject device = Call("GET", "paymentengine/devices/" + _device.DeviceKey);
            _serialNumber = (string)device?["terminal_info"]?["serial"] ?? _serialNumber;
            return device;
        }

        /// <summary>
        /// Cancels the pay request; the request itself then ends as canceled.
        /// </summary>
        private void Cancel(string key)
        {
            JObject reply = Call("DELETE", "paymentengine/payrequests/" + key);
            MessageBus.Send(new LogMessage { Text = $"MP200 {DeviceName} cancel: {(string)reply?["status"] ?? _ei.ResultsFields.ResultMessage}" });
        }

        /// <summary>
        /// Calls the engine; its JSON reply, or null with the reason in ResultMessage.
        /// </summary>
        private JObject Call(string method, string path, JObject body = null)
        {
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["UsaEpayBaseUrl"] ?? (_ei.CommunicationFields?.TranslogTest == true ? SandboxUrl : ProductionUrl);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/" + path);
                request.Method = method;
                request.Headers[HttpRequestHeader.Authorization] = Authorization();
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    request.ContentType = "application/json";
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    _ei.ResultsFields.ResultMessage = $"The USAePay payment engine refused the request ({(int)((HttpWebResponse)e.Response).StatusCode}): {(text.StartsWith("{") ? (string)JObject.Parse(text)["error"] : text)}";
                }
            }
            catch (Exception e) when (e is WebException || e is JsonException)
            {
                _ei.ResultsFields.ResultMessage = $"Could not reach the USAePay payment engine: {e.Message}";
            }
            return null;
        }

        /// <summary>
        /// Basic auth of the device's source key and a seeded SHA-256 hash of key, seed and pin.
        /// </summary>
        private string Authorization()
        {
            _credentials = _credentials ?? new ServiceLayer { TestMode = _ei.CommunicationFields?.TranslogTest == true }.GetUsaEpayCredentials(_device.Id, _device.SourceKeyId);
            string seed = Guid.NewGuid().ToString("N");
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(_credentials.SourceKey + seed + _credentials.Pin)).Select(b => b.ToString("x2")));
            }
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_credentials.SourceKey}:s2/{seed}/{hash}"));
        }

        private Mp200Response NewResponse(string message)
        {
            return new Mp200Response
            {
                From = _from,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                TransactionId = TransactionId,
                UniqueTransId = UniqueTransId,
                SerialNumber = _serialNumber,
                OriginalTransRef = _ei.TransFields?.OriginalUniqueTransRef,
                ResultText = message,
            };
        }

        private static string Dollars(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The engine's dollars as the cents Mp200Response carries; empty for none.
        /// </summary>
        private static string Cents(string dollars)
        {
            decimal amount;
            return decimal.TryParse(dollars, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                ? decimal.Round(amount * 100, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }
}
