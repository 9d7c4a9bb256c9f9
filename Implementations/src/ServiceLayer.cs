/*
 * Connects a payment device host to a remote gateway: it reads configuration, credentials,
 * transaction details and auto close batch settings through a ServiceClient, starts remote
 * transactions, and posts transaction results. CloudEnvironment is static and shared by all
 * instances, and it picks the base URL for every request. A result is posted to TransactionResult.
 * A non-201 response is retried with a growing delay. When the retries run out or the request
 * throws, the result is appended to a dated local file. After each attempt a background thread
 * gathers those files, posts them together to TransactionResults and deletes them on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using Logging;
using HardwareLibrary;
using ZalraVex.Interface;
using Messaging.Messages;
using Messaging;
using System.Threading;
using System.Globalization;

namespace Implementations
{
    /// <summary>
    /// Instance methods share the static environment settings and the per-thread retry state;
    /// TestMode is the only per-instance value.
    /// </summary>
    public class ServiceLayer
    {
        #region Consts and Privates

        /// <summary>
        /// With the check _retryCount &lt; 5, a result gets at most five resends, six posts in all,
        /// before it is stored locally.
        /// </summary>
        private const int MAX_RETRY_COUNT = 5;
        private const string ApiKey = "YOUR_API_KEY";
        /// <summary>
        /// Reset to 0 on every exit path of LogToTsl (success, exhausted retries, exception), so
        /// the next result on the same thread starts with a fresh budget and no delay.
        /// </summary>
        [ThreadStatic]
        private static int _retryCount;
        [ThreadStatic]
        private static int _timeoutLength;
        /// <summary>
        /// Held while LogMissingTransaction appends a line and for the whole of each background
        /// SendMissingTransactionLogs run, so a send never reads or deletes a file while a line is
        /// being added to it.
        /// </summary>
        private static readonly object MissingTransactionLock = new object();

        #region Cloud

        /// <summary>
        /// Base URLs for the ServiceClient calls and the TransactionResult posts, chosen by
        /// GetEnvironment.
        /// </summary>
        private const string CloudStaging = "https://cloud-staging.gateway.example";
        private const string CloudStaging2 = "https://cloud-staging2.gateway.example";
        private const string CloudProd = "https://cloud.gateway.example";
        private const string CloudProd2 = "https://cloud2.gateway.example";
        private const string CloudPreview = "https://cloud-preview.gateway.example";
        private const string CloudLocalhost = "http://localhost:54769/";
        private const string CloudDev = "https://cloud-dev.gateway.example";
        private const string CloudStressTest = "https://cloud-stresstest.gateway.example";
        private const string CloudSystem = @"https://cloud-system.gateway.example";
        private const string CloudSandbox = @"https://cloud-sandbox.gateway.example";  
        #endregion

        #region TSL

        /// <summary>
        /// Base URLs used only by GetUniqueTransRef, which points its client at these instead of
        /// the cloud URLs above.
        /// </summary>
        private const string TSLStaging = "https://api-staging.gateway.example";
        private const string TSLStaging2 = "https://api-staging2.gateway.example";
        private const string TSLProd = "https://api.gateway.example";
        private const string TSLProd2 = "https://api2.gateway.example";
        private const string TSLPreview = "https://api-preview.gateway.example";
        private const string TSLDev = "https://api-dev.gateway.example";
        private const string TSLStressTest = "https://api-stresstest.gateway.example";
        private const string TSLSystem = "https://api-system.gateway.example";
        private const string TSLSandbox = @"https://api-sandbox.gateway.example";

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Only read by GetUniqueTransRef, where it picks the staging or production TSL URL when
        /// CloudEnvironment is null or Localhost.
        /// </summary>
        public bool TestMode { get; set; }

        /// <summary>
        /// Selects the target in both URL tables; Custom reads its URL from CustomCloudEnvironment
        /// or CustomTSLEnvironment instead of from a constant.
        /// </summary>
        public enum Environments
        {
            Production,
            Production2,
            Staging,
            Staging2,
            Dev,
            Sandbox,
            System,
            Localhost,
            Preview,
            StressTest,
            Custom
        }

        /// <summary>
        /// Nullable: null means no environment was chosen, which GetEnvironment maps to staging.
        /// </summary>
        public static Environments? CloudEnvironment { get; set; }
        /// <summary>
        /// Used only when CloudEnvironment is Custom, and returned by GetEnvironment with no check.
        /// </summary>
        public static string CustomCloudEnvironment { get; set; }
        public static string CustomTSLEnvironment { get; set; }
        public static string CustomVTSEnvironment { get; set; }

        /// <summary>
        /// Resolved on every read, so changing CloudEnvironment takes effect for the next request
        /// without rebuilding anything.
        /// </summary>
        public string GetEnvironment
        {
            get
            {
                // Null falls back to staging, not production, while Production itself reaches the
                // default branch below.
                if (CloudEnvironment == null) return CloudStaging;

                switch (CloudEnvironment)
                {
                    case Environments.Staging:
                        return CloudStaging;
                    case Environments.Staging2:
                        return CloudStaging2;
                    case Environments.Dev:
                        return CloudDev;
                    case Environments.Sandbox:
                        return CloudSandbox;
                    case Environments.System:
                        return CloudSystem;
                    // If CustomCloudEnvironment was never set, this returns null.
                    case Environments.Custom:
                        return CustomCloudEnvironment;
                    case Environments.Localhost:
                        return CloudLocalhost;
                    case Environments.Production2:
                        return CloudProd2;
                    case Environments.Preview:
                        return CloudPreview;
                    case Environments.StressTest:
                        return CloudStressTest;
                    // Production has no case of its own and lands here, as would any integer cast
                    // to the enum outside the named values.
                    default:
                        return CloudProd;
                }
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Fetches a location's configuration from /Config/{locationId} and unwraps its Result. Any
        /// exception, including one from a null response, is logged and becomes null, so callers
        /// must check for null.
        /// </summary>
        public Configuration GetConfiguration(string locationId)
        {
            try
            {
                var client = GetClient();
                MessageBus.Send(new LogMessage { Text = string.Format("BaseUrl: {0}", client.BaseUrl) });
                // ServicePointManager is process-wide, so this also affects other HTTP traffic in
                // the process, not just this client.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                return client.Get<ConfigurationResponse>(string.Format("/Config/{0}", locationId)).Result;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Could not get configuration - {0}", e) });
                return null;
            }
        }

        /// <summary>
        /// Requests credentials for a device and source key id. On failure it returns a new, empty
        /// credentials object instead of null, so callers get default field values and no null
        /// check is needed.
        /// </summary>
        public UsaEpayCredentials GetUsaEpayCredentials(Guid DeviceId, int SourceKeyId)
        {
            try
            {

                var client = GetClient();
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                return client.Get<UsaEpayCredentialsResponse>(string.Format("/Device/{0}/GetUSAePayCredentials/{1}", DeviceId, SourceKeyId)).Result;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Could not get USAePay credentials - {0}", e) });
                return new UsaEpayCredentials();
            }

           
        }

        /// <summary>
        /// The fields passed here carry no terminal timestamp, so TerminalDateTime is set to the
        /// same UTC moment as ComputerDateTime before the private LogToTsl posts the record.
        /// </summary>
        public string LogToTsl(IResultsFields resultsFields, Guid deviceId, string serialNumber, string deviceName, Guid remoteTransactionId, string externalTransactionId, 
            string cashier, string transactionReference, string computerId, bool duplicateTransaction)
        {
            var remoteTransResult = new RemoteTransactionResult(resultsFields, deviceId, serialNumber, deviceName, remoteTransactionId, externalTransactionId, cashier,
                transactionReference, computerId, duplicateTransaction)
            {
                ComputerDateTime = DateTime.UtcNow
            };
            // Only the whole-hour part of the local UTC offset is kept: at +05:30 this records 5,
            // at -03:30 it records -3.
            remoteTransResult.ComputerTimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(remoteTransResult.ComputerDateTime).Hours; 
            remoteTransResult.TerminalDateTime = remoteTransResult.ComputerDateTime;

            return LogToTsl(remoteTransResult);
        }

        /// <summary>
        /// Virtual overload for results that come with their own terminal time and an original
        /// transaction reference. A null transFields gives empty cashier and reference strings
        /// instead of throwing.
        /// </summary>
        public virtual string LogToTsl(ResultsFields resultsFields, Guid deviceId, string serialNumber, string deviceName, Guid remoteTransactionId, 
            string externalTransactionId, ITransFields transFields, DateTime terminalDateTime, string originalUniqueTransRef, string computerId, bool duplicateTransaction)
        {
            var computerDateTime = DateTime.UtcNow;
            // Same whole-hour offset as the other overload.
            var computerTimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(computerDateTime).Hours;
            var remoteTransResult = new RemoteTransactionResult(resultsFields, deviceId, serialNumber, deviceName, remoteTransactionId, externalTransactionId,
                transFields == null ? string.Empty : transFields.Cashier, transFields == null ? string.Empty : transFields.TransactionReference, computerId, duplicateTransaction)
            {
                TerminalDateTime = terminalDateTime,
                ComputerDateTime = computerDateTime,
                ComputerTimeZoneOffset = computerTimeZoneOffset,
                OriginalExternalTransactionId = originalUniqueTransRef
            };

            return LogToTsl(remoteTransResult);
        }

        /// <summary>
        /// Logs the transaction results to TSL
        /// </summary>
        /// <returns>External transaction Id (which is only filled out if sending the result successfully logs the transaction)</returns>
        private string LogToTsl(RemoteTransactionResult remoteTransResult)
        {
            // Serialized and logged on each attempt, because every retry calls this method again
            // with the same object.
            var jsonSerialiser = new JavaScriptSerializer();
            var json = jsonSerialiser.Serialize(remoteTransResult);

            MessageBus.Send(new LogMessage { Text = json });
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                // Posts to {cloud base}/TransactionResult with a raw HttpWebRequest and an apikey
                // header; the ServiceClient calls send x-apikey instead.
                var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/TransactionResult", GetEnvironment));
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers.Add("apikey", ApiKey); //Gateway
                
                // GetRequestStream can throw when the host can't be reached. That goes to the
                // catch below, which stores the result locally without any retry.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    // The request stream is closed before TryGetResponse, so the whole body is
                    // sent before the response is read.
                    streamWriter.Close();

                    HttpWebResponse response;
                    
                    //Check if we were successfully able to log the result
                    if(TryGetResponse(request, out response))
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            // The body's Result holds the external transaction id the server
                            // assigned.
                            var logResult = new JavaScriptSerializer().Deserialize<LogToTslResults>(result);

                            var transId = logResult.Result;
                            // A 201 with an empty id counts as not logged: the result is stored
                            // locally and its locally generated id is returned instead.
                            if (string.IsNullOrWhiteSpace(transId))
                            {
                                transId = LogMissingTransaction(remoteTransResult);
                            }

                            //Reset the count and the delay when we've successfully logged the result
                            _retryCount = 0;
                            _timeoutLength = 0;

                            return transId;
                        }

                    }

                    // Reached for any status other than 201 or a failed GetResponse.
                    // TryResendResult waits and re-enters this method on the same thread, until a
                    // post succeeds or the retry limit is hit.
                    return TryResendResult(remoteTransResult);
                }
            }
            catch (Exception)
            {
                //re-set the count and the delay when logging missing transactions
                _retryCount = 0;
                _timeoutLength = 0;
                // A result that can't even be sent is stored at once, so the caller still gets an
                // id back.
                return LogMissingTransaction(remoteTransResult);
            }
            finally
            {
                // Runs after every LogToTsl call, including each nested retry, so each attempt
                // starts its own background thread that resends stored results. The threads take
                // turns, so no two read, post and delete the same files at once.
                var missingTransactionThread = new Thread(() => { lock (MissingTransactionLock) SendMissingTransactionLogs(); })
                {
                    // A background thread doesn't keep the process alive at exit while a resend is
                    // pending.
                    IsBackground = true
                };

                missingTransactionThread.Start();
            }
        }

        /// <summary>
        /// Resends the transaction results after a delay if a fail occurs during logging
        /// </summary>
        /// <param name="remoteTransResult">Result to send</param>
        /// <returns>If successful: returns the transaction ID</returns>
        private string TryResendResult(RemoteTransactionResult remoteTransResult)
        {
            // _retryCount and _timeoutLength are kept per thread, so a call and its retries, which
            // run on the caller's thread, have their own retry budget. The delay grows
            // cumulatively: each attempt adds 1 or 2 seconds (Next(1, 3) excludes 3), so five
            // retries wait between 1+2+3+4+5 = 15 and 2+4+6+8+10 = 30 seconds in total.
            if (_retryCount < MAX_RETRY_COUNT)
            {
                _retryCount++;

                // Seeded from the current millisecond (0–999), so calls in the same millisecond
                // draw the same delay step.
                var random = new Random(DateTime.Now.TimeOfDay.Milliseconds);
                _timeoutLength += random.Next(1, 3)*1000;

                MessageBus.Send(new LogMessage { Text = string.Format("Failed to send transaction results. Resending in {0} seconds. Attempt number {1}", _timeoutLength / 1000, _retryCount) });
                Thread.Sleep(_timeoutLength);
                // Recursive call: its own finally starts another resend thread, and a success
                // there resets the counters for this thread.
                return LogToTsl(remoteTransResult);
            }

            //reset the count
            _retryCount = 0;
            _timeoutLength = 0;
            // Reached after the sixth failed post: the counters are cleared and the result goes to
            // the local file.
            return LogMissingTransaction(remoteTransResult);
        }

        /// <summary>
        /// Tries to get a status back from the remote transaction log request
        /// </summary>
        private bool TryGetResponse(HttpWebRequest request, out HttpWebResponse response)
        { 
            try
            {
                // HttpWebRequest throws a WebException for error statuses such as 4xx and 5xx, so
                // those land in the catch and count as failures, like a timeout or a dropped
                // connection.
                response = (HttpWebResponse)request.GetResponse();

                // Only 201 Created counts; a 200 OK is also treated as a failure and leads to a
                // resend.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    return true;
                }

                // The response is closed here only on the false path; on true the caller reads it.
                response.Close();
                return false;
            }
            catch(Exception)
            {
                // After an exception the out value is null; after a non-201 status it is the
                // closed response.
                response = null;
                return false;
            }
        }

        /// <summary>
        /// Gives the unsent result a fresh TransactionID and an ExternalTransactionID made of the
        /// first 10 of the GUID's 32 hex digits ("N" format has no hyphens). It appends one line to
        /// a date-named file and returns that id.
        /// </summary>
        private string LogMissingTransaction(RemoteTransactionResult remoteTransResult)
        {
            MessageBus.Send(new LogMessage { Text = "Failed to send transaction results. Logging the missing transaction to send at a later time." });
            // The 12-hour "hh:mm:ss tt" format in the invariant culture gives a fixed 11-character
            // time, which SendMissingTransactionLogs relies on when it strips the prefix at
            // index 14.
            var timeNow = DateTime.Now.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);
            // File names start with the local date as year, unpadded month and two-digit day, so
            // each day gets its own file and the *MissingTransactionResult.txt search finds them
            // all.
            var currentDate = DateTime.Now.ToString("yyyy-M-dd");
            var jsonSerialiser = new JavaScriptSerializer();

            //Log the missing transaction locally
            remoteTransResult.TransactionID = Guid.NewGuid();
            // Both ids are overwritten on the object passed in, so a caller still holding it sees
            // the new values.
            remoteTransResult.ExternalTransactionID = remoteTransResult.TransactionID.ToString("N").Substring(0, 10);

            var json = jsonSerialiser.Serialize(remoteTransResult);
            lock (MissingTransactionLock)
            {
                Logger.AdhocLog(string.Format("{0}MissingTransactionResult.txt", currentDate), string.Format("{0} - {1}{2}", timeNow, json, Environment.NewLine));
            }
            
            return remoteTransResult.ExternalTransactionID;
        }

        /// <summary>
        /// Lists files in the logger's directory whose names end with the given suffix. Returns
        /// null, not an empty list, when that path has no parent or doesn't exist; an existing
        /// directory with no matches gives an empty list.
        /// </summary>
        public static List<string> GetMissingTransactionLogs(string fileSearchPattern)
        {
            var missingTransactionDir = Logger.GetLogPath();
            var info = new DirectoryInfo(missingTransactionDir);

            if (info.Parent == null) return null;

            return Directory.Exists(missingTransactionDir) ? Directory.GetFiles(missingTransactionDir, string.Format("*{0}", fileSearchPattern)).ToList() : null;
        }

        /// <summary>
        /// Collects every stored line from all matching files and posts them in one batch, so an
        /// unsent result stays on disk until a later run succeeds.
        /// </summary>
        private void SendMissingTransactionLogs()
        {
            var missingTransactionLogs = GetMissingTransactionLogs("MissingTransactionResult.txt");
            if (missingTransactionLogs == null || 
                !missingTransactionLogs.Any()) return;

            var txResults = new List<string>();
            // Iterates over a copy so that a file can be removed from missingTransactionLogs
            // inside the loop without breaking the enumeration.
            foreach (var file in missingTransactionLogs.ToList())
            {
                try
                {
                    // Each stored line starts with the 14-character timestamp prefix written by
                    // LogMissingTransaction ("hh:mm:ss tt" plus " - ", e.g. "03:15:42 PM - ");
                    // Substring(14) strips it so only the JSON object remains. A line shorter than
                    // 14 characters throws and the whole file is skipped and kept.
                    txResults.AddRange(File.ReadAllLines(file).Select(l => l.Substring(14)));
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage { Text = string.Format("Error reading 'missing transcation' file: {0}", ex) });
                    missingTransactionLogs.Remove(file);
                }
            }

            try
            {
                // Logs every pending line joined by newlines; Aggregate with a seed doesn't throw
                // on an empty list.
                MessageBus.Send(new LogMessage { Text = txResults.Aggregate("Attempting to send the following missing transactions: ", (current, line) => string.Format("{0}{1}{2}", current, Environment.NewLine, line)) }); 
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/TransactionResults", GetEnvironment));

                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers.Add("apikey", ApiKey); //Gateway

                // Each line is already a serialized JSON object, so joining with commas inside the
                // wrapper forms the batch: two stored lines A and B become {"TransactionResults":
                // [A,B]}. If every file failed to read, the array is empty.
                var body = string.Format("{0}\"TransactionResults\": [{1}]{2}", "{", string.Join(",", txResults), "}");
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(body);
                    streamWriter.Flush();
                    streamWriter.Close();

                    // An error status such as 4xx or 5xx throws here and is logged by the outer
                    // catch, which leaves all files in place.
                    var response = (HttpWebResponse)request.GetResponse();

                    // A success status other than 201, such as 200, is only logged; the body is
                    // still read and decides whether files are deleted.
                    if (response.StatusCode != HttpStatusCode.Created)
                    {
                        MessageBus.Send(new LogMessage { Text = string.Format("Unable to send missing transactions to TSL - HttpStatusCode {0}.", response.StatusCode) });
                    }

                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        var missingTransResponse = new JavaScriptSerializer().Deserialize<MissingTransactionsResponse>(result);

                        if (missingTransResponse.Success && missingTransResponse.StatusCode == 201)
                        {
                            MessageBus.Send(new LogMessage { Text = "Missing transactions successfully sent" });

                            // Deletion covers every file read above; a file whose read failed is
                            // kept. Files are deleted only when the body reports success with
                            // status 201; any other response leaves them for the next attempt.
                            foreach (var missingTransactionLog in missingTransactionLogs)
                            {
                                File.Delete(missingTransactionLog);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in TSLClass.SendMissingTransactionLogs - {0}", ex) });
            }
        }

        /// <summary>
        /// Gets info about the transaction based on the token Id or unique transaction Id
        /// </summary>
        /// <param name="transactionId">transaction token Id or unique remote transaction Id</param>
        /// <returns>Transaction detail object</returns>
        public TransactionDetails GetUniqueTransRef(string transactionId)
        {
            try
            {
                // Starts from the cloud client and keeps its x-apikey header, then swaps BaseUrl
                // for the matching TSL URL so the token lookup goes to the API host.
                var client = GetClient();
                if (CloudEnvironment != null)
                {
                    switch (CloudEnvironment)
                    {
                        case Environments.Production:
                            client.BaseUrl = TSLProd;
                            break;
                        case Environments.Production2:
                            client.BaseUrl = TSLProd2;
                            break;
                        case Environments.Staging:
                            client.BaseUrl = TSLStaging;
                            break;
                        case Environments.Staging2:
                            client.BaseUrl = TSLStaging2;
                            break;
                        case Environments.Preview:
                            client.BaseUrl = TSLPreview;
                            break;
                        case Environments.Dev:
                            client.BaseUrl = TSLDev;
                            break;
                        case Environments.Sandbox:
                            client.BaseUrl = TSLSandbox;
                            break;
                        case Environments.StressTest:
                            client.BaseUrl = TSLStressTest;
                            break;
                        case Environments.System:
                            client.BaseUrl = TSLSystem;
                            break;
                        case Environments.Custom:
                            client.BaseUrl = CustomTSLEnvironment;
                            break;
                        default:
                            // Only Localhost reaches this branch, since every other named value
                            // has a case; it then follows TestMode like the null case.
                            client.BaseUrl = TestMode ? TSLStaging : TSLProd;
                            break;
                    }
                }
                else
                {
                    // With no environment chosen this follows TestMode, while GetEnvironment sends
                    // a null environment to staging whatever TestMode is.
                    client.BaseUrl = TestMode ? TSLStaging : TSLProd;
                }

                // Only the exception message, not the stack trace, is logged, and any failure,
                // including a null response, returns null.
                return client.Get<TransactionDetailResult>(string.Format("/Transaction/Token/{0}", transactionId)).Result;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in ServiceLayer.GetUniqueTransRef - {0}", e.Message) });
                return null;
            }
            
        }

        /// <summary>
        /// Sends an initialize request with action "Transaction". It has no try/catch, so request
        /// failures and a null trans reach the caller as exceptions.
        /// </summary>
        public virtual InitiateRemoteTransactionResponse InitiateRemoteTransaction(Transaction trans, string lid, string deviceName)
        {
            var client = GetClient();

            // Only six fields are copied from trans into a new Transaction, so any other values
            // set on trans are not sent.
            var request = new TransactionRequest
            {
                Action = "Transaction",
                LocationId = lid,
                DeviceName = deviceName,
                Data = new Transaction
                {
                    TransactionType = trans.TransactionType,
                    Amount = trans.Amount,
                    Cashier = trans.Cashier,
                    TransactionRef = trans.TransactionRef,
                    ApiVersion = trans.ApiVersion,
                    UniqueTransRef = trans.UniqueTransRef
                }
            };

            return client.Post<InitiateRemoteTransactionResponse>(request, "/Transaction/Initialize");
        }

        /// <summary>
        /// Looks a transaction up by its reference, not its token, against the cloud URL from
        /// GetEnvironment rather than the TSL URLs that GetUniqueTransRef uses; failures give null.
        /// </summary>
        public TransactionDetails GetTransaction(string transRef)
        {
            try
            {
                return GetClient().Get<TransactionDetailResult>(string.Format("/TransactionReference/{0}", transRef)).Result;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in ServiceLayer.GetTransaction - {0}", e.Message) });
                return null;
            }
        }

        /// <summary>
        /// A new client is built for each call, so a BaseUrl change made by one caller, as in
        /// GetUniqueTransRef, never carries into another.
        /// </summary>
        private ServiceClient GetClient()
        {
            return new ServiceClient
            {
                BaseUrl = GetEnvironment,
                Headers = { { "x-apikey", ApiKey } }
            };
        }

        /// <summary>
        /// Posts close batch results to /LocationClosedBatch and returns the server's HttpResult.
        /// Exceptions are logged by message only and give null.
        /// </summary>
        public virtual HttpResult PostCloseBatchResults(string deviceName, int locationKey, ICloseBatchFields closeBatchFields, string transId)
        {
            try
            {
                var client = GetClient();

                var request = new LocationClosedBatchRequest(deviceName, locationKey, closeBatchFields, transId);

                return client.Post<HttpResult>(request, "/LocationClosedBatch");
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in ServiceLayer.PostCloseBatchResults - {0}", e.Message) });
                return null;
            }
        }

        /// <summary>
        /// A missing Result in the response throws inside the try and yields null, like any request
        /// failure.
        /// </summary>
        public AutoCloseBatchSettings GetAutoCloseBatchSettings(int locationKey)
        {
            try
            {
                var result = GetClient().Get<AutoCloseBatchSettingsResult>(string.Format("/CloseBatchSettings/{0}", locationKey));
                if (result.Result.CloseBatchActive)
                {
                    // Shifts the server's batch window times by the local UTC offset, e.g. 02:00
                    // becomes 21:00 at UTC-5 (TimeSpan arithmetic can cross zero).
                    var localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                    result.Result.BatchEndTime = result.Result.BatchEndTime + localOffset;
                    result.Result.BatchStartTime = result.Result.BatchStartTime + localOffset;
                }
                // Inactive settings are returned with the server's times unchanged.
                return result.Result;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage { Text = string.Format("Exception in ServiceLayer.GetAutoCloseBatchSettings - {0}", e.Message) });
                return null;
            }
        }

        #endregion
    }


    /// <summary>
    /// Holds info about the initail transaction post
    /// </summary>
    public class InitiateRemoteTransactionResponse
    {
        public bool Success { get; set; }
        public System.Net.HttpStatusCode Status { get; set; }
        public int StatusCode { get; set; }
        public InitialTransactionDetails Result { get; set; }
    }

    /// <summary>
    /// Response body of a TransactionResult post. An empty or whitespace Result makes LogToTsl
    /// store the result locally.
    /// </summary>
    public class LogToTslResults : HttpResult
    {
        public string Result { get; set; }
    }

    public class InitialTransactionDetails
    {
        public string UniqueTransId { get; set; }
        public Guid TransactionId { get; set; }
    }

    /// <summary>
    /// Wrapper whose Result GetUniqueTransRef and GetTransaction return directly.
    /// </summary>
    public class TransactionDetailResult : HttpResult
    {
        public TransactionDetails Result { get; set; }
    }

    /// <summary>
    /// Wrapper read by GetAutoCloseBatchSettings; its Result is shifted in place when the batch is
    /// active.
    /// </summary>
    public class AutoCloseBatchSettingsResult : HttpResult
    {
        public AutoCloseBatchSettings Result { get; set; }
    }

    /// <summary>
    /// Record returned by the token and reference lookups. Most value-type fields are nullable, so
    /// a field the response leaves out stays null instead of reading as 0 or false.
    /// </summary>
    public class TransactionDetails
    {
        public int RemoteTransactionResultId { get; set; }
        public Guid? TransactionID { get; set; }
        public string ObjectId { get; set; }
        public string ApplicationKey { get; set; }
        public string ComputerId { get; set; }
        public string DeviceName { get; set; }
        public string Version { get; set; }
        public string ResultStatus { get; set; }
        public string ResultMessage { get; set; }
        public string TransactionType { get; set; }
        public string ApprovalNumberResult { get; set; }
        public string BatchNumber { get; set; }
        public string BillingName { get; set; }
        public string AvsResponseCode { get; set; }
        public string AvsResponseText { get; set; }
        public string CvvResponseCode { get; set; }
        public string CvvResponseText { get; set; }
        public decimal? AmountBalance { get; set; }
        public decimal? AmountProcessed { get; set; }
        public string AccountCardType { get; set; }
        public string AccountExpiryDate { get; set; }
        public string MaskedAccount { get; set; }
        public string UniqueTransId { get; set; }
        public string AccountEntryMethod { get; set; }
        public string Cashier { get; set; }
        public DateTime? CreatedOn { get; set; }
        public bool? FromLogFile { get; set; }
        public int? AdjustmentTypeId { get; set; }
        public int? SignatureId { get; set; }
        public decimal? AmountAdjusted { get; set; }
        public decimal? AmountTipped { get; set; }
        public string TransactionReference { get; set; }
        public string DeviceBatchNumber { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Unlike FromLogFile this flag isn't nullable, so a missing value reads as false.
        /// </summary>
        public bool RecoveredTransaction { get; set; }
    }
}
