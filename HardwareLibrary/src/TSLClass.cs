/*
 * Reports payment transactions to a remote results service as JSON posts, and keeps and resends
 * the ones that fail. TSLClass copies the integrator's transaction, result and configuration
 * fields into its own serializable properties. BeginTransaction obtains a transaction id before
 * processing, and SendData posts the finished result on a background thread. Failed posts are
 * appended to dated files, which SendMissingTransactionLogs later sends as one batch and deletes
 * once the service accepts them. The same host, picked from the reporting endpoint setting, also
 * serves token lookups, transaction details and reports, and the small reply classes mirror the
 * service's JSON responses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using ZalraVex.Interface;
using Messaging;
using Messaging.Messages;
using ServiceStack;
using ServiceStack.Text;
using Utilities;

namespace HardwareLibrary
{
    #region TSL Class
    /// <summary>
    /// This class is both the client and the payload: JavaScriptSerializer.Serialize(this) turns
    /// its public properties into the body of the begin, result and recovery posts, so adding a
    /// public property changes what is sent. Private members such as BaseUrl and _easyIntegrator
    /// are not public properties and stay out of the body.
    /// </summary>
    [DataContract]
    public class TSLClass : ITslClass
    {
        /// <summary>
        /// Source of every value copied into this object. It is read at construction and again by
        /// each send, and it receives the device's unique id and the report results in return.
        /// </summary>
        private readonly IEasyIntegrator _easyIntegrator;

        [DataMember]
        public CommunicationFields communicationFields { get; set; }

        [DataMember]
        public ITransFields transFields { get; set; }

        [DataMember]
        public IResultsFields resultsFields { get; set; }

        [DataMember]
        public IFSATransFields fsaTransFields { get; set; }

        [DataMember]
        public IsnDevice Device { get; set; }

        [DataMember]
        public string software => "EIServer";

        /// <summary>
        /// Computer id sent with every post. The constructor sets it from the ref value left by
        /// safeClone, and BeginTransaction fetches it again when it is blank.
        /// </summary>
        [DataMember]
        public string CID { get; set; }
        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Set by BeginTransaction, either from the service reply or from a locally generated Guid.
        /// SendRecoveredTransaction creates one only while it is still Guid.Empty.
        /// </summary>
        [DataMember]
        public Guid TransactionId { get; set; }

        /// <summary>
        /// Holds either the service's reference or the first ten hex digits of a local Guid. For
        /// CreditAddTip, SendData replaces it with the original transaction's reference.
        /// </summary>
        [DataMember]
        public string ExternalTransactionId { get; set; }

        [DataMember]
        public DateTime InitialDate { get; set; }

        [DataMember]
        public string Processor { get; set; }

        [DataMember]
        public DateTime ComputerDateTime { get; set; }

        [DataMember]
        public DateTime TerminalDateTime { get; set; }

        /// <summary>
        /// Whole hours only, because it is filled from TimeSpan.Hours when the results carry zero.
        /// </summary>
        [DataMember]
        public int ComputerTimeZoneOffset { get; set; }

        [DataMember]
        public string Route { get; set; }

        /// <summary>
        /// Host prefix for every relative path this class requests, except GetReport, which builds
        /// its own URL. It is set once, by setBaseURL in the constructor.
        /// </summary>
        private string BaseUrl { get; set; }
        /// <summary>
        /// Maps the reporting endpoint setting to one host per case. A value outside the five cases
        /// leaves BaseUrl as it was, which is null on a new object.
        /// </summary>
        private void setBaseURL()
        {
            switch (_easyIntegrator.CommunicationFields.ReportingEndpoint)
            {
                case eReportingEndpoint.production:
                    BaseUrl = "https://api.mivono.example";
                    break;
                case eReportingEndpoint.preview:
                    BaseUrl = "https://api-preview.mivono.example";
                    break;
                case eReportingEndpoint.local:
                    BaseUrl = "http://localhost:8811";
                    break;
                case eReportingEndpoint.dev:
                    BaseUrl = "https://api-dev.mivono.example";
                    break;
                case eReportingEndpoint.staging:
                    BaseUrl = "https://api-staging.mivono.example";
                    break;
            }
        }

        /// <summary>
        /// Takes a snapshot of the integrator's state. If any step throws, the exception is only
        /// logged and every property after that step keeps its default, so the object can be left
        /// partly filled.
        /// </summary>
        public TSLClass(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
            try
            {
                // Device and BaseUrl are set first, so that sends still work when a later step throws.
                Device = new SnDevice();
                setBaseURL();
                var computerName = Environment.MachineName;
                ComputerName = computerName;
                communicationFields = new CommunicationFields(easyIntegrator);

                // The configured user name is passed by ref to StaticMethods.Validatestring with
                // 10, and the string that comes back is stored, not the original one.
                var validatestring = _easyIntegrator.CommunicationFields.UserName;
                StaticMethods.Validatestring(ref validatestring, 10);
                communicationFields.UserName = validatestring;

                // computerName starts as the machine name and is passed by ref to safeClone, so
                // CID below takes whatever value that call leaves in it.
                resultsFields = easyIntegrator.ResultsFields.safeClone(easyIntegrator, ref computerName);
                // receiptFields is assigned as the integrator's own reference rather than going
                // through the clone.
                resultsFields.receiptFields = easyIntegrator.ResultsFields.receiptFields;

                CID = computerName;
                Version = _easyIntegrator.Version;

                transFields = easyIntegrator.TransFields.safeClone(easyIntegrator);
                fsaTransFields = easyIntegrator.FsaTransFields.SafeClone(easyIntegrator);

                // DeviceName comes from the SelectedDevice attribute of the Pinpads element under
                // Devices in the document parameters.
                var Devices = StaticMethods.GetElement(easyIntegrator.DocParams.DocumentElement, "Devices");
                var pads = StaticMethods.GetElement(Devices, "Pinpads");
                DeviceName = pads.GetAttribute("SelectedDevice");
                Processor = _easyIntegrator.ConfigFields.Processor;
                // Partial approval is taken from configuration, overriding whatever the cloned
                // transaction fields carried.
                transFields.AllowPartialApprovals = _easyIntegrator.ConfigFields.AllowPartialApprovals;
            }
            catch (Exception ex)
            {
                easyIntegrator.Log.log($"Exception in TSLClass constructor : {ex.Message}",
                    Verbosity.normal);
            }
        }

        /// <summary>
        /// Posts one serialized result to /TransactionResult on a background thread, so the caller
        /// never waits on the network. The line is saved for a later resend when the service
        /// replies with a failure other than "already exists", or when the request throws. In every
        /// case the finally block then tries to resend everything saved so far.
        /// </summary>
        private void SendData(string dataToSend)
        {
            new Thread(() =>
            {
                // Date and time are taken before the request so that both failure paths save the
                // line under the same file name and prefix.
                DateTime date = System.DateTime.Now;
                // With the invariant culture, 'hh:mm:ss tt' gives 11 characters, e.g. 03:15:42 PM,
                // and with the ' - ' separator the prefix is 14 characters. yyyy-M-dd makes the
                // date part of the file name, giving one file per day.
                string timeNow = date.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);
                string dateNow = date.ToString("yyyy-M-dd");
                try
                {
                    // Sets TLS 1.2 on the process-wide ServicePointManager before the request is
                    // created.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/TransactionResult");
                    request.ContentType = "application/json";
                    request.Method = "POST";
                    request.Headers.Add("apikey", "YOUR_API_KEY");
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(dataToSend);
                        streamWriter.Flush();
                        streamWriter.Close();
                        // GetResponse throws a WebException for error statuses, so those reach the
                        // catch below. This branch sees only other non-200 codes, logs them, and
                        // still reads the body.
                        var response = (HttpWebResponse)request.GetResponse();
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            MessageBus.Send(new LogMessage
                            {
                                Text = $"Unable to send transactions to TSL - HttpStatusCode {response.StatusCode}."
                            });
                        }
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            var javaScriptSerializer = new JavaScriptSerializer();
                            var webResult = javaScriptSerializer.Deserialize<WebResult>(result);
                            if (!webResult.Success)
                            {
                                // The service already holds this result, so it is not saved. The
                                // finally block still runs after this return.
                                if (webResult.Error != null && webResult.Error.Message.Contains("already exists")) return;
                                MessageBus.Send(new LogMessage
                                {
                                    Text = $"TSL ERROR - Could not send transaction to TSL."
                                });
                                // Appends a line such as '03:15:42 PM - {json}' to the file for
                                // today's date.
                                Log.AdhocLog($"{dateNow}MissingTransactionResult.txt", $"{timeNow} - {dataToSend}{Environment.NewLine}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage
                    {
                        Text = $"Exception in TSLClass.sendData : {ex.Message}"
                    });
                    // A result the TSL could not be reached with is saved like a refused one.
                    Log.AdhocLog($"{dateNow}MissingTransactionResult.txt", $"{timeNow} - {dataToSend}{Environment.NewLine}");
                }
                finally
                {
                    // Runs after the early return for an existing result as well.
                    SendMissingTransactionLogs();
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads every saved result file, strips each line's time prefix, joins the JSON objects
        /// into one body and posts it to /TransactionResults. Files are deleted only when the reply
        /// has Success, Result true and StatusCode 200. Any other outcome, or an exception, leaves
        /// them on disk for the next attempt.
        /// </summary>
        private void SendMissingTransactionLogs()
        {
            // Called from the finally block of every background send, so saved results are retried
            // after each transaction whether or not that transaction was sent. The lock keeps other
            // sends from saving a result between the read and the delete, where it would be lost.
            lock (Log.AdhocLogLock)
            {
                var transactionLogs = Log.GetMissingTransactionLogs("MissingTransactionResult.txt");
                // Null or an empty list means nothing is waiting, and no request is made.
                if (transactionLogs == null || !transactionLogs.Any()) return;
                // Lines from all files go into a single request, so one resend covers every day
                // still on disk.
                var logLines = new List<string>();
                try
                {
                    // Substring(14) removes the 14-character 'hh:mm:ss tt - ' prefix written by
                    // the sends, e.g. '03:15:42 PM - {"CID":...}' becomes '{"CID":...}'.
                    foreach (string transactionLog in transactionLogs)
                    {
                        //Remove Time for logging
                        logLines.AddRange(File.ReadAllLines(transactionLog).Select(l => l.Substring(14)));
                    }
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/TransactionResults");
                    request.ContentType = "application/json";
                    request.Method = "POST";
                    request.Headers.Add("apikey", "YOUR_API_KEY");
                    // Each saved line is one JSON object, so joining with commas forms an array.
                    // Two lines {a} and {b} become {"TransactionResults" : [{a},{b}]}.
                    var finalResult = $"{{" + "\"TransactionResults\"" + $" : [{string.Join(",", logLines)}]" + $"}}";
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(finalResult);
                        streamWriter.Flush();
                        streamWriter.Close();
                        var response = (HttpWebResponse)request.GetResponse();
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            MessageBus.Send(new LogMessage
                            {
                                Text = $"Unable to send missing transactions to TSL - HttpStatusCode {response.StatusCode}."
                            });
                        }
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            var javaScriptSerializer = new JavaScriptSerializer();
                            var webResult = javaScriptSerializer.Deserialize<MissingTransactionsResponse>(result);
                            // All three checks must pass. Otherwise every file is kept and the
                            // whole batch is sent again on the next call.
                            if (webResult.Success && webResult.Result && webResult.StatusCode == 200)
                            {
                                foreach (string log in transactionLogs)
                                    File.Delete(log);
                            }

                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any failure, whether reading a file or a network error, is only logged, and
                    // the files stay on disk.
                    MessageBus.Send(new LogMessage
                    {
                        Text = $"Exception in TSLClass.SendMissingTransactionLogs - {exception}"
                    });
                }
            }
        }

        /// <summary>
        /// Refreshes this object from the integrator at the end of a transaction and posts it.
        /// TransactionId and InitialDate are not recomputed here, so they carry whatever
        /// BeginTransaction set. The post itself runs on the background thread of SendData(string).
        /// </summary>
        public void SendData()
        {
            var computerid = CID;
            // CID is passed through a copy, so the ref call cannot change CID itself.
            resultsFields = _easyIntegrator.ResultsFields.safeClone(_easyIntegrator, ref computerid);

            // Two or more whitespace characters in a row become one space, e.g. 'JOHN   SMITH'
            // becomes 'JOHN SMITH'. A single tab is left as it is.
            var regex = new Regex("\\s\\s+");
            resultsFields.BillingName = regex.Replace(resultsFields.BillingName, " ");
            Route = resultsFields.Route;
            // A missing computer time (DateTime.MinValue) falls back to the current UTC time.
            ComputerDateTime = resultsFields.ComputerDateTime == DateTime.MinValue
                ? DateTime.UtcNow
                : resultsFields.ComputerDateTime;
            // Zero counts as unset and is replaced by the local offset at ComputerDateTime in
            // whole hours. For UTC+05:30, TimeSpan.Hours gives 5.
            ComputerTimeZoneOffset = resultsFields.ComputerTimeZoneOffset == 0
              ? TimeZoneInfo.Local.GetUtcOffset(ComputerDateTime).Hours
              : resultsFields.ComputerTimeZoneOffset;
            TerminalDateTime = resultsFields.TerminalDateTime == DateTime.MinValue
                ? DateTime.UtcNow
                : resultsFields.TerminalDateTime;
            // Receipt fields and the duplicate flag are taken from the integrator directly, not
            // from the clone.
            resultsFields.receiptFields = _easyIntegrator.ResultsFields.receiptFields;
            resultsFields.DuplicateTransaction = _easyIntegrator.ResultsFields.DuplicateTransaction;
            transFields = _easyIntegrator.TransFields.safeClone(_easyIntegrator);
            // The device's serial number is replaced unless the integrator reports an empty
            // string. A null serial, or null device info, passes this test and assigns null.
            if (_easyIntegrator?.SerialNumberDeviceInfo?.SerialNumber != "")
                Device.SerialNumber = _easyIntegrator.SerialNumberDeviceInfo?.SerialNumber;
            // For CreditAddTip the result is reported against the original transaction's reference
            // instead of the one BeginTransaction obtained.
            if (_easyIntegrator.TransFields.TransType == "CreditAddTip")
            {
                ExternalTransactionId = _easyIntegrator.TransFields.OriginalUniqueTransRef;

            }

            // Called after every edit to resultsFields and just before serializing, so the checked
            // values are the ones that are sent.
            resultsFields.ValidateLength();

            var serializer = new JavaScriptSerializer();
            var dataToSend = serializer.Serialize(this);
            SendData(dataToSend);
        }

        /// <summary>
        /// Posts a recovered result to the batch endpoint synchronously, on the caller's thread.
        /// Unlike SendData, it does not refresh transFields or BillingName, and it clears the
        /// signature. It stamps InitialDate with the current UTC time and does not start a resend
        /// of saved files. Failures go to the same daily file for SendMissingTransactionLogs to
        /// pick up later.
        /// </summary>
        public void SendRecoveredTransaction()
        {
            var computerid = CID;
            resultsFields = _easyIntegrator.ResultsFields.safeClone(_easyIntegrator, ref computerid);
            Route = resultsFields.Route;
            ComputerDateTime = resultsFields.ComputerDateTime == DateTime.MinValue
                ? DateTime.UtcNow
                : resultsFields.ComputerDateTime;
            ComputerTimeZoneOffset = resultsFields.ComputerTimeZoneOffset == 0
              ? TimeZoneInfo.Local.GetUtcOffset(ComputerDateTime).Hours
              : resultsFields.ComputerTimeZoneOffset;
            TerminalDateTime = resultsFields.TerminalDateTime == DateTime.MinValue
                ? DateTime.UtcNow
                : resultsFields.TerminalDateTime;
            resultsFields.receiptFields = _easyIntegrator.ResultsFields.receiptFields;
            resultsFields.Signature = string.Empty;
            InitialDate = DateTime.UtcNow;
            // A transaction that never got an id from BeginTransaction gets a fresh one here, so
            // the post does not carry Guid.Empty.
            if (TransactionId == Guid.Empty)
                TransactionId = Guid.NewGuid();

            var serializer = new JavaScriptSerializer();
            var dataToSend = serializer.Serialize(this);
            // The single result is wrapped in the same {"TransactionResults": [...]} shape as the
            // batch resend; the unwrapped result is what gets saved, so that the batch resend can
            // join it with the others.
            var responseLog = dataToSend;
            dataToSend = $"{{" + "\"TransactionResults\"" + $" : [{dataToSend}]" + $"}}";

            // As in SendData, the date and time are taken before the request so that every failure
            // path below writes the same prefix.
            string dateNow = System.DateTime.Now.ToString("yyyy-M-dd");
            string timeNow = System.DateTime.Now.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/TransactionResults");
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers.Add("apikey", "YOUR_API_KEY");
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(dataToSend);
                    streamWriter.Flush();
                    streamWriter.Close();
                    var response = (HttpWebResponse)request.GetResponse();
                    // A non-200 status saves the unwrapped result here, and the body is still read
                    // below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBus.Send(new LogMessage
                        {
                            Text = $"Unable to send recovered transactions to TSL - HttpStatusCode {response.StatusCode}."
                        });
                        // Log transaction to recover later.
                        Log.AdhocLog($"{dateNow}MissingTransactionResult.txt", $"{timeNow} - {responseLog}{Environment.NewLine}");
                    }
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        var javaScriptSerializer = new JavaScriptSerializer();
                        var webResult = javaScriptSerializer.Deserialize<MissingTransactionsResponse>(result);
                        // Success, Result and a 200 status code are all required; anything else
                        // saves the unwrapped result.
                        if (!webResult.Success || webResult.Result == false || webResult.StatusCode != 200)
                        {
                            // Log transaction to recover later.
                            Log.AdhocLog($"{dateNow}MissingTransactionResult.txt", $"{timeNow} - {responseLog}{Environment.NewLine}");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = $"Exception in TSLClass.SendRecoveredTransaction - {exception}"

                });
                Log.AdhocLog($"{dateNow}MissingTransactionResult.txt", $"{timeNow} - {responseLog}{Environment.NewLine}");
            }

        }

        /// <summary>
        /// Registers the start of a transaction with the service on a background thread and stores
        /// the returned TransactionId, ExternalTransactionId and InitialDate. When the service
        /// refuses or the call throws, local values are generated instead. The method returns
        /// before the thread finishes, so a caller that reads the ids at once may still see the
        /// previous values.
        /// </summary>
        public void BeginTransaction()
        {
            new Thread(() =>
            {
                // A missing location or computer id is fetched before serializing, so the begin
                // post carries a CID.
                if (string.IsNullOrWhiteSpace(_easyIntegrator.ConfigFields.LocationId) || string.IsNullOrWhiteSpace(CID))
                {
                    var locationid = _easyIntegrator.GetLocationId(false);
                    CID = _easyIntegrator.GetComputerId(locationid);
                }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/Transaction/Begin");
                    request.ContentType = "application/json";
                    request.Method = "POST";
                    request.Headers.Add("apikey", "YOUR_API_KEY");
                    var serializer = new JavaScriptSerializer();
                    var dataToSend = serializer.Serialize(this);
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(dataToSend);
                        streamWriter.Flush();
                        streamWriter.Close();
                        var response = (HttpWebResponse)request.GetResponse();
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            MessageBus.Send(new LogMessage
                            {
                                Text = $"Unable to send missing transactions to TSL - HttpStatusCode {response.StatusCode}."
                            });
                        }
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            var javaScriptSerializer = new JavaScriptSerializer();
                            var webResult = javaScriptSerializer.Deserialize<InitialTransactionResponse>(result);
                            if (!webResult.Success || webResult.StatusCode != 200)
                            {
                                MessageBus.Send(new LogMessage
                                {
                                    Text = $"TSL ERROR - Could not get TransactionId. Creating local values for transaction results."
                                });
                                // Local fallback: in N format the Guid is 32 hex digits, and the
                                // first 10 become ExternalTransactionId, e.g. 3f2a9c0d1b from
                                // 3f2a9c0d1b7e....
                                webResult.Result.TransactionId = Guid.NewGuid();
                                webResult.Result.ExternalTransactionId = webResult.Result.TransactionId.ToString("N").Substring(0, 10);
                                webResult.Result.InitialDate = DateTime.UtcNow;
                            }
                            TransactionId = webResult.Result.TransactionId;
                            ExternalTransactionId = webResult.Result.ExternalTransactionId;
                            // When a device is present, its unique transaction id is kept in step
                            // with ExternalTransactionId.
                            if(_easyIntegrator.TheDevice != null)
                                _easyIntegrator.TheDevice.UniqueTransId = ExternalTransactionId;
                            InitialDate = webResult.Result.InitialDate;
                        }
                    }
                    MessageBus.Send(new LogMessage
                    {
                        Text = $"TransactionID: {MaskedTransactionId()} - Transaction started."
                    });
                    // Subscribes with this object as the key. LogTransactionComplete unsubscribes
                    // on the first TransactionComplete, so each BeginTransaction logs completion
                    // once at most.
                    MessageBus.Receive<TransactionComplete>(this, _ => LogTransactionComplete());
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage
                    {
                        Text = $"Exception in TSLClass.BeginTransaction - {ex.Message}"
                    });
                    // Same local values as the refusal path, used here when the request or the
                    // reply handling throws.
                    TransactionId = Guid.NewGuid();
                    ExternalTransactionId = TransactionId.ToString("N").Substring(0, 10);
                    InitialDate = DateTime.UtcNow;
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes the completion line with the masked id, then drops its own subscription so later
        /// TransactionComplete messages are ignored.
        /// </summary>
        private void LogTransactionComplete()
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"TransactionID: {MaskedTransactionId()} - Transaction completed."
            });
            MessageBus.UnRegister<TransactionComplete>(this);
        }

        /// <summary>
        /// Drops the TransactionComplete subscription added by BeginTransaction without writing the
        /// completion line.
        /// </summary>
        public void UnRegisterSubscriptions()
        {
            MessageBus.UnRegister<TransactionComplete>(this);
        }
        /// <summary>
        /// The default Guid string is 36 characters. The last 8 are kept after 28 asterisks, so the
        /// masked text has the same length, e.g. ****************************1a2b3c4d.
        /// </summary>
        private string MaskedTransactionId()
        {
            string rawText = this.TransactionId.ToString();
            return $"****************************{rawText.Substring(rawText.Length - 8)}";
        }


        /// <summary>
        /// Asks the service for the token stored under uniqueTransRef by posting {"TransactionId":
        /// uniqueTransRef} to /Transaction/Token on the caller's thread. It returns Result only
        /// when the reply has Success and StatusCode 200. Any other status, a failed reply or an
        /// exception is logged and gives null.
        /// </summary>
        public TransactionTokenInfo GetTransactionToken(IEasyIntegrator ei, string uniqueTransRef)
        {
            var transactionTokenRequest = new TransactionTokenRequest
            {
                TransactionId = uniqueTransRef
            };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/Transaction/Token");
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers.Add("apikey", "YOUR_API_KEY");
                var serializer = new JavaScriptSerializer();
                var dataToSend = serializer.Serialize(transactionTokenRequest);
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(dataToSend);
                    streamWriter.Flush();
                    streamWriter.Close();
                    var response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBus.Send(new LogMessage
                        {
                            Text = $"Unable to get transaction reference from TSL - HttpStatusCode {response.StatusCode}."
                        });
                        return null;
                    }
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        var javaScriptSerializer = new JavaScriptSerializer();
                        var transactionTokenResult = javaScriptSerializer.Deserialize<TransactionTokenResult>(result);
                        if (!transactionTokenResult.Success || transactionTokenResult.StatusCode != 200)
                        {
                            MessageBus.Send(new LogMessage
                            {
                                Text = $"TSL ERROR - Could not get transaction reference."
                            });
                            return null;
                        }
                        return transactionTokenResult.Result;
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = $"Exception in TSLClass.GetTransactionToken - {exception.Message}"
                });
                return null;
            }
        }

        /// <summary>
        /// Fetches a named report for this location with a GET and puts the body in
        /// ReportsFields.ReportData. It returns true only when the body is taken as report data. A
        /// missing report name or location, an HTTP failure, an exception or an error reply returns
        /// false; only the missing name and the error reply set ResultMessage.
        /// </summary>
        public bool GetReport()
        {
            if (string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.ReportName))
            {
                _easyIntegrator.ResultsFields.ResultMessage = "Please specify report name.";
                return false;
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Without a location id no URL can be built, so it returns false without setting a
            // message.
            var locationId = _easyIntegrator.GetLocationId(false);
            if (string.IsNullOrEmpty(locationId))
                return false;

            try
            {
                string url = "";

                // The report URL is built here rather than from BaseUrl.
                switch (_easyIntegrator.CommunicationFields.ReportingEndpoint)
                {
                    case eReportingEndpoint.production:
                        url = $"https://api.mivono.example/Locations/{locationId}/Reports/{_easyIntegrator.TransFields.ReportName}";
                        break;
                    case eReportingEndpoint.preview:
                        url = $"https://api-preview.mivono.example/Locations/{locationId}/Reports/{_easyIntegrator.TransFields.ReportName}";
                        break;
                    case eReportingEndpoint.local:
                        url = $"http://localhost:8811/Locations/{locationId}/Reports/{_easyIntegrator.TransFields.ReportName}";
                        break;
                    case eReportingEndpoint.dev:
                        url = $"https://api-dev.mivono.example/Locations/{locationId}/Reports/{_easyIntegrator.TransFields.ReportName}";
                        break;
                    case eReportingEndpoint.staging:
                        url = $"https://api-staging.mivono.example/Locations/{locationId}/Reports/{_easyIntegrator.TransFields.ReportName}";
                        break;
                }
                // Format defaults to Text, and the default is written back to the integrator's
                // fields.
                if (string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.Format))
                    _easyIntegrator.TransFields.Format = "Text";
                if (!string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.fromDate) && !string.IsNullOrWhiteSpace(_easyIntegrator.TransFields.toDate))
                {
                    DateTime fromDate;
                    DateTime toDate;

                    // The range is added only when both dates parse and fromDate is strictly
                    // earlier; otherwise only the format is sent, e.g. equal dates give
                    // ?format=Text. The original strings are URL-encoded into the query, not the
                    // parsed values.
                    if(DateTime.TryParse(_easyIntegrator.TransFields.fromDate, out fromDate) && DateTime.TryParse(_easyIntegrator.TransFields.toDate, out toDate) && fromDate < toDate)
                    {
                        // TimeZoneOffset is the absolute whole-hour local offset at the current
                        // moment, e.g. UTC-05:00 gives 5.
                        TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                        int offset = Math.Abs(utcOffset.Hours);
                        url = $"{url}?startDate={HttpUtility.UrlEncode(_easyIntegrator.TransFields.fromDate)}&endDate={HttpUtility.UrlEncode(_easyIntegrator.TransFields.toDate)}&format={_easyIntegrator.TransFields.Format}&TimeZoneOffset={offset}";
                    }
                    else
                        url = $"{url}?format={_easyIntegrator.TransFields.Format}";

                }
                else
                    url = $"{url}?format={_easyIntegrator.TransFields.Format}";

                // GetResponse throws for error statuses, which lands in the outer catch and
                // returns false.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "text";
                request.Method = "GET";
                request.Headers.Add("apikey", "YOUR_API_KEY");
                var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    MessageBus.Send(new LogMessage
                    {
                        Text = $"Unable to get report from TSL - HttpStatusCode {response.StatusCode}."
                    });
                    return false;
                }
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    // An error result returns just its message; the "-TSL" suffix shows where the issue comes from.
                    try
                    {
                        // A body that parses with an Error message is a failure. A body that does
                        // not parse, or parses without Error, makes this block throw and is kept
                        // as the report.
                        var webResult = JsonSerializer.DeserializeFromString<WebResult>(result);
                        _easyIntegrator.ResultsFields.ResultMessage = $"{webResult.Error.Message}-TSL";
                    }
                    catch (Exception)
                    {
                        _easyIntegrator.ReportsFields.ReportData = result;
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = $"Exception in TSLClass.GetReport - {exception.Message}"
                });
                return false;
            }
            // Reached only after an error reply has set ResultMessage.
            return false;
        }

        /// <summary>
        /// Looks up transaction details for transRef with a ServiceStack GET. It returns null when
        /// the reply is not successful or the call throws, and it logs only the exception message.
        /// </summary>
        public TransactionDetails GetTransaction(string transRef)
        {
            TransactionDetails details = null;
            try
            {
                using (JsonServiceClient client = GetClient(BaseUrl))
                {
                    var result = client.Get<TransactionDetailResult>($"/Transaction/Token/{transRef}");
                    if (result.Success)
                    {
                        details = result.Result;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = e.Message });
            }

            return details;
        }

        /// <summary>
        /// Builds a JsonServiceClient for the given base URL with the apikey header added;
        /// GetTransaction disposes it through its using block.
        /// </summary>
        private JsonServiceClient GetClient(string url)
        {

            var client = new JsonServiceClient(url);
            client.Headers.Add("apikey", "YOUR_API_KEY");
            return client;
        }
    }

    #endregion TSL Class
    public class WebError
    {
        public string Message { get; set; }
    }
    /// <summary>
    /// Minimal reply shape read by SendData and GetReport, which use only the success flag and the
    /// error message.
    /// </summary>
    public class WebResult
    {
        public bool Success { get; set; }
        public WebError Error { get; set; }
    }
    #region Initial Transaction Response
    /// <summary>
    /// Reply to /Transaction/Begin. BeginTransaction copies the ids out of Result, and on a failed
    /// reply it first writes local values into Result.
    /// </summary>
    public class InitialTransactionResponse : HttpResult
    {
        public InitialTransactionResult Result { get; set; }
        public class InitialTransactionResult
        {
            public Guid TransactionId { get; set; }
            public string ExternalTransactionId { get; set; }
            public DateTime InitialDate { get; set; }
        }
    }
    #endregion Initial Transaction Response

    #region Transaction Result Response

    public class TransactionResultResponse : HttpResult
    {
        public TransactionResultResult Result { get; set; }
        public class TransactionResultResult
        {
            public string Id { get; set; }
        }
    }
    #endregion Transaction Result Response

    #region Missing Transaction Response

    /// <summary>
    /// Reply to /TransactionResults. Result must be true, together with Success and a StatusCode of
    /// 200, for a batch or a recovered result to count as accepted.
    /// </summary>
    public class MissingTransactionsResponse : HttpResult
    {
        public bool Result { get; set; }
    }
    #endregion Missing Transaction Response

    /// <summary>
    /// Common envelope of the service's replies. StatusCode is the code inside the JSON body and is
    /// checked separately from the HTTP status.
    /// </summary>
    public class HttpResult
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public int StatusCode { get; set; }
        public object Error { get; set; }
    }
    public class TransactionTokenRequest
    {
        public string TransactionId { get; set; }
    }

    public class TransactionTokenResult : HttpResult
    {
        public TransactionTokenInfo Result { get; set; }
    }

    public class TransactionDetailResult : HttpResult
    {
        public TransactionDetails Result { get; set; }

    }
    /// <summary>
    /// Token reply: it carries the TransactionId from the request type plus the reference, the
    /// expiry text and the creation time.
    /// </summary>
    public class TransactionTokenInfo : TransactionTokenRequest
    {
        public string UniqueTransRef { get; set; }
        public string AccountExpiryDate { get; set; }
        public DateTime CreationDate { get; set; }
    }

    #region Updater Class

    /// <summary>
    /// Holds the location and computer ids resolved through the integrator, with properties for the
    /// computer, the updates and the current assemblies.
    /// </summary>
    public class UpdaterUpdater
    {
        #region Public Members

        public string LocationId { get; set; }
        public string ComputerId { get; set; }
        public Computer Computer { get; set; }
        public IList<SoftwareUpdate> Updates { get; set; }
        public List<CipAssembly> CurrentAssemblies { get; set; }

        #endregion Public Members

        #region Constructor
        private readonly IEasyIntegrator _easyIntegrator;
        /// <summary>
        /// Uses the configured LocationId when it is set, otherwise asks the integrator for one. In
        /// both cases ComputerId is then requested for that location, so these lookups run
        /// synchronously during construction.
        /// </summary>
        public UpdaterUpdater(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
            if (string.IsNullOrWhiteSpace(_easyIntegrator.ConfigFields.LocationId))
            {
                LocationId = _easyIntegrator.GetLocationId(false);
                ComputerId = _easyIntegrator.GetComputerId(LocationId);
            }
            else
            {
                LocationId = _easyIntegrator.ConfigFields.LocationId;
                ComputerId = _easyIntegrator.GetComputerId(LocationId);
            }
        }
        #endregion Constructor

        #region Functions
        //Call before service to see if updater needs to be updated/patched.
        public bool NeedsUpdate()
        {
            // Returns false without inspecting any state.
            return false;
        }



        //Call when service needs to update itself.
        public bool UpdateUpdater()
        {
            // Returns true without doing any work.
            return true;
        }

        #endregion Functions
    }

    #endregion Updater Class
}
