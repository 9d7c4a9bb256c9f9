/*
 * Runs the device side of a cloud hub connection. It connects to the hub URL chosen for the
 * configured environment, receives JSON requests on the hub's "send" event, and starts a
 * background thread for each device transaction, text display or form request. Device and emulator
 * results arrive later as message-bus messages; their handlers map them into ResultsFields, record
 * them with ServiceLayer.LogToTsl and send them back to the requester's connection id through the
 * hub. The Ei integrator links the two halves, so a result handler reads the transaction type and
 * close-batch fields set by the request that started the work. A heartbeat thread, an echo-based
 * connection test, reconnects after a random delay and rolling trace logs keep the connection
 * alive and observable, and a last-transaction file lets an interrupted device transaction be
 * recovered at startup.
 */
using Implementations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using HardwareLibrary;
using Microsoft.AspNet.SignalR.Client;
using Logging;
using System.Security.AccessControl;
using System.Security.Principal;
using Messaging;
using Messaging.Messages;
using Newtonsoft.Json;
using ZalraVex.Mt30S;
using ZalraVex.Interface;
using ZalraVex.S80;
using ZalraVex.Ict250;
using System.IO;

namespace DeviceManager
{
    public class DeviceManagerService : IDeviceManagerService
    {
        /// <summary>
        /// Size threshold handed to LogFileManager as MaxLogFileSize. It is written in decimal
        /// units, so 2 * 1000 * 1000 is 2,000,000, not 2 * 1024 * 1024. ManageConnectionLogs rolls
        /// the trace log once IsOverMaxLogSize reports the file past it.
        /// </summary>
        private const int MAX_LOG_FILE_SIZE = 2 * 1000 * 1000;
        /// <summary>
        /// Passed as MaxBackupFileCount: the number of rolled trace-log files that LogFileManager
        /// keeps.
        /// </summary>
        private const int MAX_LOG_BACKUP_COUNT = 60;

        /// <summary>
        /// The current hub connection. Start replaces it on every connect and reconnect, and first
        /// unhooks all six event handlers from the old one. That way a stale connection can no
        /// longer reach StateChanged or ConnectionClosed.
        /// </summary>
        private HubConnection _connection;
        private IHubProxy _hub;
        private string _url;
        /// <summary>
        /// When true, a drop to Disconnected makes StateChanged and ConnectionClosed call
        /// Reconnect. StateChanged sets it once connected. Disconnect and Connect clear it, so a
        /// deliberate stop does not start a retry loop.
        /// </summary>
        private bool _autoRetry;
        /// <summary>
        /// Holds a single timestamp. LogHeartbeat overwrites it after each heartbeat call that
        /// completes, so the file shows when the cloud last answered.
        /// </summary>
        private string _lastHeartbeatLogPath = $@"{SignalRLogDirectory}\LastHeartBeat.txt";

        /// <summary>
        /// Integrator made most recently on any thread, read through Ei when the current thread has
        /// none of its own. The setter also pushes it to the auto close-batch service.
        /// </summary>
        private EasyIntegrator _ei;
        /// <summary>
        /// Per-thread integrator. It is set only from threads outside the thread pool, such as the
        /// request threads MessageReceived starts, so requests running at the same time each keep
        /// the integrator they built.
        /// </summary>
        private readonly ThreadLocal<EasyIntegrator> _requestEi = new ThreadLocal<EasyIntegrator>();

        public string LocationId { get; set; }
        public Logger Log { get; set; }
        public Configuration Configuration { get; set; }
        /// <summary>
        /// The integrator of the request that runs on this thread of its own (the devices report on it), else the last one made.
        /// </summary>
        private EasyIntegrator Ei
        {
            get { return _requestEi.Value ?? _ei; }
            set
            {
                _ei = value;
                // Threads created with new Thread are not pool threads, so they store their own
                // copy here. A setter call from a pool thread only changes the shared field, and
                // the getter there falls back to that field.
                if (!Thread.CurrentThread.IsThreadPoolThread)
                {
                    _requestEi.Value = value;
                }
                // The close-batch service gets the shared field, not the per-thread slot, so it
                // follows the newest integrator made anywhere.
                if (CloseBatchService != null)
                {
                    CloseBatchService.EasyIntegrator = _ei;
                }
            }
        }
        /// <summary>
        /// Null until SetupNewAutoCloseBatchService or UpdateAutoCloseBatchSettings creates it.
        /// SetupNewAutoCloseBatchService disposes any earlier instance before creating a new one.
        /// </summary>
        private AutoCloseBatchService CloseBatchService { get; set; }

        /// <summary>
        /// When true, both signature-captured handlers drop the signature. ProcessTransaction
        /// clears it before asking a device for a signature.
        /// </summary>
        private bool _ignoreSignature;
        /// <summary>
        /// Test-mode flag from the last LocationIdUpdated message. When no environment is set it
        /// picks staging over production, and it is passed to each configuration lookup made
        /// outside request handling.
        /// </summary>
        private bool _isTestMode;
        /// <summary>
        /// Folder for the hub trace log and the heartbeat file, under the machine-wide application
        /// data folder.
        /// </summary>
        private static readonly string SignalRLogDirectory = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\GalriNex\Log\CloudHardwareService";
        private static readonly string SignalRLogName = "SignalR.log";
        private static readonly string SignalRLogPath = $@"{SignalRLogDirectory}\{SignalRLogName}";

        /// <summary>
        /// Subscription returned when MessageReceived is registered on the hub's "send" event.
        /// Start disposes it before building a new proxy.
        /// </summary>
        private IDisposable sendEvent;
        private const string Comport = "Port";
        private const string SwipeTimeout = "SwipeTimeout";
        private const string SignatureTimeout = "SignatureTimeout";
        private const string RequestSignature = "RequestSignature";
        private const string ShowSignature = "ShowSignature";
        private const string Ip = "IP";
        private const string TcpPort = "TCPPort";
        private const string Tcp = "TCP";
        private const string ComType = "CommType";
        private const string Gettoken = "GetToken";
        private const string Defaulttotoken = "DefaultToToken";
        private const string TransArmor = "UseTransArmor";
        /// <summary>
        /// Thread that sends a heartbeat every minute. StateChanged aborts the previous one before
        /// starting another on each new connection.
        /// </summary>
        private Thread _heartThread;
        private int _retryAttempts;
        /// <summary>
        /// Lets the "Startup" heartbeat go out only on the first successful connection of this
        /// instance. Later connections send only the periodic heartbeats.
        /// </summary>
        private bool _startupFlag = true;
        /// <summary>
        /// Timer that calls ManageConnectionLogs every 60 seconds; it is created in
        /// EnableConnectionLogging.
        /// </summary>
        private Timer _logMonitorTimer;
        private LogFileManager _logFileManager;
        /// <summary>
        /// Cloud environment from LocationIdUpdated. When it is null, Connect sets it to Production
        /// or Staging, then maps it to the hub URL.
        /// </summary>
        private ServiceLayer.Environments? _cloudEnvironment;

        /// <summary>
        /// Hub base URLs for each cloud environment, picked by the switch in Connect.
        /// </summary>
        private const string CloudStaging = "https://cloud-staging.mivono.example";
        private const string CloudStaging2 = "https://cloud-staging2.mivono.example";
        private const string CloudProd = "https://cloud.mivono.example";
        private const string CloudProd2 = "https://cloud2.mivono.example";
        private const string CloudPreview = "https://cloud-preview.mivono.example";
        private const string CloudLocalhost = "http://localhost:54769/";
        private const string CloudDev = "https://cloud-dev.mivono.example";
        private const string CloudStressTest = "https://cloud-stresstest.mivono.example";
        private const string CloudSystem = "https://cloud-system.mivono.example";
        private const string CloudSandbox = "https://cloud-sandbox.mivono.example";
        /// <summary>
        /// Set by the Echo case of MessageReceived when an echo comes back from this connection's
        /// own id. CheckControllerConnection clears it, then polls it.
        /// </summary>
        private bool _controllerConnectionTestReceived = false;
        /// <summary>
        /// Cache of computer ids by location id, filled by GetComputerId. It is a concurrent
        /// dictionary because result handlers and request threads may call GetComputerId from
        /// different threads.
        /// </summary>
        private ConcurrentDictionary<string, string> _computerIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Custom endpoints from LocationIdUpdated, passed to every configuration lookup.
        /// _cloudCustom also becomes the hub URL for the Custom environment.
        /// </summary>
        private string _cloudCustom = "";
        private string _tslCustom = "";
        private string _vtsCustom = "";
        /// <summary>
        /// Bounds of the random delay in Reconnect. Random.Next excludes the upper bound, so the
        /// wait is 10 to 19 whole seconds.
        /// </summary>
        private const int MinSeconds = 10;
        private const int MaxSeconds = 20;

        /// <summary>
        /// Sets up logging and registers all the message-bus handlers, then starts transaction
        /// recovery and a ping/arp probe on background threads. No hub connection is made here; the
        /// LocationIdUpdated handler calls Connect.
        /// </summary>
        public DeviceManagerService()
        {
            // The logger writes to the console. Log messages that other components send on the bus
            // are routed into the same logger just below.
            Log = new Logger {MessageReceived = Console.WriteLine};
            Log.Log("------ STARTING CLOUD HARDWARE CONTROLLER ------");
            LogEnvironment();

            MessageBus.Receive<LogMessage>(this, msg => { Log.Log(msg.Text); });
            // Emulator signature result: success is true only when a non-blank signature came
            // back. The translog record is written first, so its returned unique id can go into
            // the result before it is serialized and sent to msg.From through the hub.
            MessageBus.Receive<EmulatorSignatureCaptured>(this, msg =>
            {
                if (_ignoreSignature) { return; }
                ResultsFields results = new ResultsFields(Ei) { ResultStatus = !(string.IsNullOrWhiteSpace(msg.Signature)), Signature = msg.Signature };

                // log translog
                string uniqueId = new ServiceLayer { TestMode = msg.IsTestMode} .LogToTsl(results, msg.DeviceId, string.Empty, msg.DeviceName, msg.TransactionId, msg.UniqueTransId, msg.Cashier, msg.TransactionReference, GetComputerId(LocationId), false);
                results.UniqueTransID = uniqueId;

                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = true,
                    ResultFields = results
                };

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", msg.From, req);
            });
            // Same flow as the emulator signature handler. It also copies the transaction type,
            // and passes the full TransFields, the serial number and the current UTC time to
            // LogToTsl.
            MessageBus.Receive<PaxSignatureCaptured>(this, msg =>
            {
                if (_ignoreSignature) { return; }
                ResultsFields results = new ResultsFields(Ei)
                {
                    ResultStatus = !(string.IsNullOrWhiteSpace(msg.Signature)),
                    Signature = msg.Signature,
                    TransactionType = msg.TransFields.TransType,
                };

                // log translog
                string uniqueId = new ServiceLayer { TestMode = msg.IsTestMode}.LogToTsl(results, msg.DeviceId, msg.SerialNumber, msg.DeviceName, msg.TransactionId, msg.UniqueTransId, msg.TransFields, DateTime.UtcNow, string.Empty, GetComputerId(LocationId), false);
                results.UniqueTransID = uniqueId;

                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = true,
                    ResultFields = results
                };

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", msg.From, req);
            });
            // Emulator transaction result. The batch numbers and the entry method are set to fixed
            // values before logging, so every emulated record shows a keyed entry. The
            // ResultFields sent back are rebuilt from msg.Results with GetResultsFields(Ei).
            MessageBus.Receive<EmulatorResponse>(this, msg =>
            {
                ServiceLayer service = new ServiceLayer();
                service.TestMode = msg.IsTestMode;
                msg.Results.DeviceBatchNumber = "99";
                msg.Results.BatchNumber = "99";
                msg.Results.AccountEntryMethod = "Keyed";
                string uniqueId = service.LogToTsl(msg.Results, msg.DeviceId, string.Empty, msg.DeviceName, msg.TransactionId, msg.UniqueTransId, msg.Cashier, msg.TransactionReference, GetComputerId(LocationId), false);
                msg.Results.UniqueTransID = uniqueId;
                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = msg.Results.ResultStatus,
                    ResultFields = msg.Results.GetResultsFields(Ei)
                };

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", msg.From, req);
            });
            // Maps a device response into ResultsFields. Approved amounts arrive as cents in text:
            // ApprovedAmount "1050" becomes 10.50, and a blank value becomes 0. The cash-back,
            // balance and tip values from the extra data are divided by 100 as well.
            MessageBus.Receive<PaxResponse>(this, response =>
            {
                // ParseExtData turns the response's extra-data string into typed fields used
                // below: entry method, token, expiry, billing name, extra amounts and the AID,
                // TVR, TSI and CVM values.
                ExtData extData = ExtData.ParseExtData(response.ExtData);

                // A duplicate is treated as approved. ResultStatus is true when the text contains
                // "OK" or exactly equals "DUP TRANSACTION", and dup is passed to LogToTsl as its
                // last argument.
                var dup = response.ResultTxt.Equals("DUP TRANSACTION");

                // MaskedAccount prefers the partial account number, padded with twelve asterisks,
                // so "1234" gives "************1234". Without it, the original transaction's
                // masked account is used, else an empty string. UniqueTransID joins the reference
                // number and the token in one prefixed string when a token exists; otherwise it is
                // the bare reference number.
                ResultsFields results = new ResultsFields(Ei)
                {
                    AccountCardType = CardTypeParser.ParseS80CardType(response.CardType),
                    MaskedAccount = string.IsNullOrWhiteSpace(response.BogusAccountNum) ? (string.IsNullOrWhiteSpace(response.OriginalTransactionMaskedAccount)) ? string.Empty : response.OriginalTransactionMaskedAccount : "************" + response.BogusAccountNum,
                    AmountProcessed = string.IsNullOrWhiteSpace(response.ApprovedAmount) ? 0 : decimal.Parse(response.ApprovedAmount) / 100,
                    ApprovalNumberResult = string.IsNullOrWhiteSpace(response.AuthCode) ? string.Empty : response.AuthCode,
                    AVSResponseCode = string.IsNullOrWhiteSpace(response.AvsResponse) ? string.Empty : response.AvsResponse,
                    AVSResponseText = AvsMapper.GetAvsMessage(response.AvsResponse),
                    CVVResponseCode = string.IsNullOrWhiteSpace(response.CvResponse) ? string.Empty : response.CvResponse,
                    CVVResponseText = CvsMapper.GetCvsMessage(response.CvResponse),
                    ResultStatus = response.ResultTxt.Contains("OK") || dup,
                    ResultMessage = string.IsNullOrWhiteSpace(response.Message) ? response.ResultTxt : response.Message,
                    BillingName = string.IsNullOrWhiteSpace(extData.BillingName) ? response.OriginalTransactionBillingName : extData.BillingName,
                    UniqueTransID = string.IsNullOrWhiteSpace(extData.Token) ? response.RefNum : $"PAX_{response.RefNum}|TA_{extData.Token}",
                    AccountExpiryDate = extData.ExpDate,
                    AmountCashBack = extData.CashBackAmount / 100,
                    AmountBalance = extData.AmountDue / 100,
                    AmountTipped = extData.TipAmount / 100,
                    AID = extData.AID,
                    TVR = extData.TVR,
                    TSI = extData.TSI,
                    CVMCode = extData.CVM,
                    CardHolderVerificationMethod = StaticMethods.GetFriendlyCVM(extData.CVM),
                    Signature = response.Signature,
                    TransactionType = response.TransFields.TransType,
                    DeviceBatchNumber = response.DeviceBatchNumber,
                    TokenSaved = response.TokenSaved,
                    RecoveredTransaction = response.RecoveredTransaction,
                };

                // A declined response passes an empty unique id into LogToTsl. The value assigned
                // after logging replaces it either way.
                if (!results.ResultStatus)
                {
                    results.UniqueTransID = string.Empty;
                }

                // Entry codes 1, 2, 4 and 5 map to named methods. Every other code, including 0
                // and 3, becomes Keyed.
                switch (extData.EntryMethod)
                {
                    case 1:
                        results.AccountEntryMethod = "Swiped";
                        break;
                    case 2:
                        results.AccountEntryMethod = "Contactless";
                        break;
                    case 4:
                        results.AccountEntryMethod = "Chipped";
                        break;
                    case 5:
                        results.AccountEntryMethod = "EMVFallback";
                        break;
                    default:
                        results.AccountEntryMethod = "Keyed";
                        break;
                }

                // Token and void transactions report Token whatever code the device sent,
                // overriding the mapping above.
                if (response.IsTokenTransaction || response.TransFields.TransType == "Void")
                {
                    results.AccountEntryMethod = "Token";
                }

                // log translog
                ServiceLayer service = new ServiceLayer();
                service.TestMode = response.IsTestMode;
                // Device timestamps are 14 digits: four-digit year, then month, day, hour, minute
                // and second. A blank value falls back to the current UTC time, while a malformed
                // one throws FormatException out of the handler.
                DateTime timestamp = String.IsNullOrWhiteSpace(response.Timestamp) ? DateTime.UtcNow : DateTime.ParseExact(response.Timestamp, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                // For an add-tip, the translog and the result both use the original transaction
                // reference as the unique id, so the tip attaches to the transaction it adjusts.
                bool isAddTip = Trans.isAddTip(response.TransFields.TransType);
                string uniqueId = service.LogToTsl(results, response.DeviceId, response.SerialNumber, response.DeviceName, response.TransactionId, isAddTip ? response.OriginalTransRef : response.UniqueTransId, response.TransFields, timestamp, response.OriginalTransRef, GetComputerId(LocationId), dup);

                //ensure correct unique id is used for add tip
                results.UniqueTransID = isAddTip ? response.OriginalTransRef : uniqueId;

                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = results.ResultStatus,
                    ResultFields = results,
                    CloseBatchFields = Ei.CloseBatchFields
                };
                // Close-batch results are also posted separately. The transaction type is read
                // from Ei, the integrator of the request that started the work, not from the
                // response. "CloseBatch" must match exactly, while "autoclosebatch" matches in any
                // case.
                if (Ei.TransFields.TransType.Equals("CloseBatch") || Ei.TransFields.TransType.ToLower().Equals("autoclosebatch"))
                {
                    service.PostCloseBatchResults(response.DeviceName, Configuration.LocationKey, Ei.CloseBatchFields, response.TransactionId.ToString());
                }

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", response.From, req);

                // The result has been sent, so the last-transaction file is removed.
                // RecoverLastTransaction then has nothing to replay at the next start.
                if(File.Exists(Resource.LastTransactionFilePath))
                {
                    File.Delete(Resource.LastTransactionFilePath);
                }
            });
            // Result handler for a second device family. Its response already carries the masked
            // account and the AVS and CVV texts, so they are copied with blanks turned into empty
            // strings. AuthAmount "1050" becomes 10.50. Test mode and transaction type come from
            // Ei rather than from the message.
            MessageBus.Receive<Mp200Response>(this, response =>
            {
                ResultsFields results = new ResultsFields(Ei)
                {
                    AccountCardType = response.CardType,
                    MaskedAccount = string.IsNullOrWhiteSpace(response.MaskedAccountNum) ? String.Empty : response.MaskedAccountNum,
                    AmountProcessed = string.IsNullOrWhiteSpace(response.AuthAmount) ? 0 : decimal.Parse(response.AuthAmount) / 100,
                    ApprovalNumberResult = string.IsNullOrWhiteSpace(response.AuthCode) ? String.Empty : response.AuthCode,
                    AVSResponseCode = string.IsNullOrWhiteSpace(response.AvsResponseCode) ? String.Empty : response.AvsResponseCode,
                    AVSResponseText = string.IsNullOrWhiteSpace(response.AvsResponseText) ? String.Empty : response.AvsResponseText,
                    CVVResponseCode = string.IsNullOrWhiteSpace(response.CvResponseCode) ? String.Empty : response.CvResponseCode,
                    CVVResponseText = string.IsNullOrWhiteSpace(response.CvResponseText) ? String.Empty : response.CvResponseText,
                    ResultStatus = response.ResultStatus,
                    ResultMessage = string.IsNullOrWhiteSpace(response.ResultText) ? String.Empty : response.ResultText,
                    UniqueTransID = string.IsNullOrWhiteSpace(response.RefNum) ? String.Empty : response.RefNum,
                    AccountEntryMethod = string.IsNullOrWhiteSpace(response.CardEntryMode) ? String.Empty : response.CardEntryMode,
                    TransactionType = Ei.TransFields.TransType,
                    DeviceBatchNumber = response.BatchNumber,
                    AmountTipped = string.IsNullOrWhiteSpace(response.TipAmount) ? 0 : decimal.Parse(response.TipAmount),
                };

                // As in the handler above, a declined result passes an empty unique id to
                // LogToTsl.
                if (!results.ResultStatus)
                {
                    results.UniqueTransID = string.Empty;
                }

                // Stores the device reference number on Ei's transaction fields before they are
                // passed to LogToTsl, so the translog row carries it.
                Ei.TransFields.TransactionReference = response.RefNum;
                ServiceLayer service = new ServiceLayer();
                service.TestMode = Ei.CommunicationFields.TranslogTest;
                DateTime timestamp = String.IsNullOrWhiteSpace(response.Timestamp) ? DateTime.UtcNow : DateTime.ParseExact(response.Timestamp, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                bool isAddTip = Trans.isAddTip(Ei.TransFields.TransType);

                // Here the original-reference argument receives response.UniqueTransId, and the
                // duplicate flag is always false.
                string uniqueId = service.LogToTsl(results, response.DeviceId, response.SerialNumber, response.DeviceName, response.TransactionId, isAddTip ? response.OriginalTransRef : response.UniqueTransId, Ei.TransFields, timestamp, response.UniqueTransId, GetComputerId(LocationId), false);
                results.UniqueTransID = isAddTip ? response.OriginalTransRef : uniqueId;

                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = results.ResultStatus,
                    ResultFields = results,
                    CloseBatchFields = Ei.CloseBatchFields
                };
                if (Ei.TransFields.TransType.Equals("CloseBatch") || Ei.TransFields.TransType.ToLower().Equals("autoclosebatch"))
                {
                    service.PostCloseBatchResults(response.DeviceName, Configuration.LocationKey, Ei.CloseBatchFields, response.TransactionId.ToString());
                }

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", response.From, req);
            });
            // Result handler for a third device family. Success needs ResponseCode "00" or "10"; a
            // null or empty code counts as a decline. UniqueTransID starts as a fixed prefix plus
            // the invoice number and is replaced by the translog id after logging. Tip amount and
            // transaction type are read from Ei rather than from the response.
            MessageBus.Receive<IngenicoPaymentResponse>(this, response =>
            {
                var results = new ResultsFields(Ei)
                {
                    AccountCardType = CardTypeParser.GetCardType(response.CardIssuerCode, true),
                    MaskedAccount = string.IsNullOrEmpty(response.CardAccount) ? string.Empty : response.CardAccount,
                    AmountProcessed = string.IsNullOrWhiteSpace(response.TotalAmount) ? 0 : decimal.Parse(response.TotalAmount) / 100,
                    ApprovalNumberResult = string.IsNullOrWhiteSpace(response.ApprovalCode) ? string.Empty : response.ApprovalCode,
                    ResultStatus = !string.IsNullOrEmpty(response.ResponseCode) && (response.ResponseCode.Equals("00") || response.ResponseCode.Equals("10")),
                    ResultMessage = string.IsNullOrWhiteSpace(response.ResponseMessage) ? string.Empty : response.ResponseMessage,
                    UniqueTransID = $"ICT{response.InvoiceNumber}",
                    AmountTipped = Ei.TransFields.AmountTip,
                    TransactionType = Ei.TransFields.TransType,
                    MerchantId = string.IsNullOrEmpty(response.MerchantId) ? string.Empty : response.MerchantId,
                    Receipt = response.Receipt,
                    BatchNumber = response.BatchNumber,
                };

                // A declined result reports no processed amount, even if the response carried a
                // total.
                if (!results.ResultStatus)
                {
                    results.AmountProcessed = 0;
                }

                var service = new ServiceLayer()
                {
                    TestMode = Ei.CommunicationFields.TranslogTest
                };

                // Date and time are joined into twelve digits, two each for month, day, two-digit
                // year, hour, minute and second. If either part is missing, the current UTC time
                // is used.
                var timestamp = string.IsNullOrWhiteSpace(response.TransactionDate) || string.IsNullOrEmpty(response.TransactionTime)
                    ? DateTime.UtcNow
                    : DateTime.ParseExact(string.Format("{0}{1}", response.TransactionDate, response.TransactionTime), "MMddyyHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                var uniqueId = service.LogToTsl(results, response.DeviceId, response.SerialNumber, response.DeviceName, response.TransactionId, response.UniqueTransId, Ei.TransFields, timestamp, Ei.TransFields.OriginalUniqueTransRef, GetComputerId(LocationId), false);
                results.UniqueTransID = uniqueId;

                var transRequest = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = results.ResultStatus,
                    ResultFields = results,
                    CloseBatchFields = Ei.CloseBatchFields
                };
                if (Ei.TransFields.TransType.Equals("CloseBatch") || Ei.TransFields.TransType.ToLower().Equals("autoclosebatch"))
                {
                    service.PostCloseBatchResults(response.DeviceName, Configuration.LocationKey, Ei.CloseBatchFields, response.TransactionId.ToString());
                }

                string req = JsonConvert.SerializeObject(transRequest);

                Log.Log($"Results - {req}");
                _hub.Invoke("Send", response.From, req);
            });
            // Location change. Every endpoint and test-mode setting is stored first, because
            // SetupNewAutoCloseBatchService and Connect both read them. The handler is async, so
            // the bus caller is held only until the first await that does not complete at once.
            MessageBus.Receive<LocationIdUpdated>(this, async message =>
            {
                LocationId = message.LocationId;
                _isTestMode = message.TestMode;
                _cloudEnvironment = message.CloudEnvironment;
                _cloudCustom = message.CustomCloudEndpoint;
                _tslCustom = message.CustomTSLEndpoint;
                _vtsCustom = message.CustomVTSEndpoint;

                SetupNewAutoCloseBatchService();

                // in case the message is sent before the logger has been set.
                Log?.Log($"Location Id Updated - {message}");
                if (string.IsNullOrWhiteSpace(LocationId))
                {
                    return; // Connect called before Lid Saved, results in 400 error log item.
                }
                await Connect();
                // The "SaveLID" heartbeat is sent only for a newly saved location id, and only
                // after Connect, so a hub proxy exists by then.
                if (message.NewLid)
                {
                    Heartbeat("SaveLID");
                }
            });
            // Forwards a question from a device to the requester's connection as a Question
            // action.
            MessageBus.Receive<RaiseQuestion>(this, message =>
            {
                var request = new RemoteTransactionRequest
                {
                    Action = "Question",
                    Message = message.Question,
                };

                var req = JsonConvert.SerializeObject(request);

                Log.Log($"Asking POS a question - {req}");
                _hub.Invoke("Send", message.From, req);
            });

            // Don't block connecting to Cloud while waiting for devices/pinpads to respond.
            var recoverLastTransactionThread = new Thread(() =>
            {
                // TryGetLocationId runs first on this thread. Recovery then happens only if
                // Configuration is already loaded by this point, because a null Configuration
                // makes the check false. It also needs the last-transaction file to exist.
                ConfigurationManager.Manager.TryGetLocationId();

                if (Configuration?.TransactionRecoveryEnabled == true && File.Exists(Resource.LastTransactionFilePath))
                {
                    //Recover last transaction
                    RecoverLastTransaction();
                }
            });

            // Runs in the background, so a slow device cannot keep the process alive at shutdown.
            recoverLastTransactionThread.IsBackground = true;
            recoverLastTransactionThread.Start();

            // Probes the loopback address and logs the full arp table. The work runs on its own
            // thread and reports through the message bus.
            LogPingAndArpResults("127.0.0.1", true);

            // Created last. ManageConnectionLogs checks it for null before rolling.
            _logFileManager = new LogFileManager(SignalRLogName, SignalRLogDirectory) { MaxLogFileSize = MAX_LOG_FILE_SIZE, MaxBackupFileCount = MAX_LOG_BACKUP_COUNT };
        }

        /// <summary>
        /// Replays an interrupted device transaction from the first line of the last-transaction
        /// file. That line holds seven comma-separated fields in this order: port, device name,
        /// type, unique reference, unique id, transaction id as a Guid, and original reference. A
        /// shorter line makes the file be deleted as unusable. Any failure, such as an empty file
        /// or a malformed Guid, is logged through the bus and leaves the file in place.
        /// </summary>
        private void RecoverLastTransaction()
        {
            try
            {
                var transactionFile = File.ReadAllLines(Resource.LastTransactionFilePath);
                var transactionDetails = transactionFile[0].Split(new char[] { ',' });

                if(transactionDetails.Length < 7)
                {
                    File.Delete(Resource.LastTransactionFilePath);
                    return;
                }

                var comPort = transactionDetails[0];
                var deviceName = transactionDetails[1];
                var transType = transactionDetails[2];
                var uniqueTransRef = transactionDetails[3];
                var uniqueTransId = transactionDetails[4];
                var transactionId = transactionDetails[5];
                var originalUniqueTransRef = transactionDetails[6];

                if (Configuration == null)
                {
                    Configuration = ConfigurationManager.Manager.GetConfiguration(LocationId, _isTestMode, _cloudEnvironment, _cloudCustom, _tslCustom, _vtsCustom);
                }

                // Falls back to the default device when the named one is missing. With no
                // configuration, both lookups give null.
                var device = Configuration?.Devices.FirstOrDefault(d => d.DeviceName.Equals(deviceName)) ?? Configuration?.Devices.FirstOrDefault(d => d.IsDefault);

                if (Ei == null)
                {
                    Ei = GetNewEasyIntegrator(_isTestMode);
                }
                Ei.TransFields.TransType = transType;
                Ei.TransFields.OriginalUniqueTransRef = originalUniqueTransRef;

                // Only devices that implement IPax support recovery. Any other device, or none,
                // ends the method with no action.
                var pax = DeviceFinder.GetDevice(device, comPort, Ei) as IPax;

                if (pax != null)
                {
                    pax.UniqueTransId = uniqueTransId;
                    pax.TransactionId = new System.Guid(transactionId);
                    pax.RecoverTransaction(uniqueTransRef);
                }
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage()
                {
                    Text = $"Error Recovering transaction: {ex.Message}",
                });
            }
        }

        /// <summary>
        /// Loads configuration lazily with the last known settings, then asks the service layer for
        /// the auto close-batch settings of this location key. Returns null when no configuration
        /// can be loaded.
        /// </summary>
        private AutoCloseBatchSettings GetAutoCloseBatchSettings()
        {
            if (Configuration == null)
            {
                Configuration = ConfigurationManager.Manager.GetConfiguration(LocationId, _isTestMode, _cloudEnvironment, _cloudCustom, _tslCustom, _vtsCustom);
            }
            ServiceLayer service = new ServiceLayer { TestMode = _isTestMode };
            return Configuration == null ? null : service.GetAutoCloseBatchSettings(Configuration.LocationKey);
        }

        /// <summary>
        /// Rebuilds the close-batch service from freshly fetched settings. Inactive settings
        /// dispose the current service and stop there. Null settings, which come from a missing
        /// configuration, do not stop the rebuild: a new service is created with null settings.
        /// </summary>
        private void SetupNewAutoCloseBatchService()
        {
            AutoCloseBatchSettings settings = GetAutoCloseBatchSettings();

            if (settings != null && !settings.CloseBatchActive)
            {
                CloseBatchService?.Dispose();
                return;
            }

            if (Ei == null)
            {
                Ei = GetNewEasyIntegrator(_isTestMode);
            }

            CloseBatchService?.Dispose();
            CloseBatchService = new AutoCloseBatchService(settings, LocationId, Ei, _cloudEnvironment);
        }

        /// <summary>
        /// Applies the settings fetched for each transaction. Null keeps the current service
        /// untouched, and inactive settings dispose it. Active settings update the running service
        /// in place, or create one when there is none.
        /// </summary>
        private void UpdateAutoCloseBatchSettings(AutoCloseBatchSettings closeBatchSettings)
        {
            if (closeBatchSettings == null)
            {
                return;
            }

            if (!closeBatchSettings.CloseBatchActive)
            {
                CloseBatchService?.Dispose();
                return;
            }

            if (Ei == null)
            {
                Ei = GetNewEasyIntegrator(_isTestMode);
            }

            if (CloseBatchService == null)
            {
                CloseBatchService = new AutoCloseBatchService(closeBatchSettings, LocationId, Ei, _cloudEnvironment);
            }
            else
            {
                CloseBatchService.Settings = closeBatchSettings;
            }
        }

        /// <summary>
        /// Builds a bare integrator with a parameter document from a new XmlDocument and every
        /// sub-part wired back to it. testMode sets both the translog and the device test flags,
        /// and the amount starts at 0.
        /// </summary>
        private EasyIntegrator GetNewEasyIntegrator(bool testMode)
        {
            var easyIntegrator = new EasyIntegrator
            {
                DocParams = StaticMethods.BuildParamsDocument(new XmlDocument().OuterXml)
            };
            easyIntegrator.CommunicationFields = new CommunicationFields(easyIntegrator)
            {
                TranslogTest = testMode,
                InTestMode = testMode
            };
            easyIntegrator.TransFields = new TransFields(easyIntegrator) { AmountTotal = 0 };
            easyIntegrator.ResultsFields = new ResultsFields(easyIntegrator);
            easyIntegrator.Utilities = new Utilities(easyIntegrator);
            easyIntegrator.ConfigFields = new ConfigFields(easyIntegrator);
            return easyIntegrator;
        }

        /// <summary>
        /// Prints to the log the results pinging and running an arp -a command on an IP address.
        /// </summary>
        /// <param name="ipAddress">The address to ping and arp.</param>
        /// <param name="fullArp">Whether or not to print the full arp list.</param>
        public static void LogPingAndArpResults(string ipAddress, bool fullArp = true)
        {
            if (ipAddress == null)
            {
                return;
            }

            // Runs on a background thread because ping and arp can block for seconds. Results
            // reach the log through the message bus, which works from this static method without a
            // logger instance.
            var pingAndArpThread = new Thread(() =>
            {
                try
                {
                    string output = "";
                    var ping = new System.Net.NetworkInformation.Ping();
                    // Ping.Send throws for a name it cannot resolve. The catch below logs the
                    // exception, and the arp step is then skipped.
                    var reply = ping.Send(ipAddress);
                    output = $"Pinging: {ipAddress}  Reply:{reply?.Status}";
                    string secondIpAddress = "google.com";
                    reply = ping.Send(secondIpAddress);
                    output = $"{output}  Pinging: {secondIpAddress}  Reply:{reply?.Status}";

                    MessageBus.Send(new LogMessage()
                    {
                        Text = output,
                    });

                    // Runs arp -a with no window and reads its whole standard output before
                    // closing the process.
                    ProcessStartInfo startInfo = new ProcessStartInfo("arp", "-a")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };

                    var process = Process.Start(startInfo);

                    if (process == null)
                    {
                        return;
                    }

                    var arpOutput = process.StandardOutput.ReadToEnd();
                    process.Close();

                    // Short form: the output is cut at the first "Type" header, and only the line
                    // that begins at ipAddress is logged, up to the next newline. If the address
                    // is not in the table, IndexOf returns -1 and Substring throws, so the catch
                    // logs the exception instead.
                    if (!fullArp)
                    {
                        var subStringItem = arpOutput.Substring(arpOutput.IndexOf("Type"));
                        MessageBus.Send(new LogMessage()
                        {
                            Text = $"CMD arp -a results: {subStringItem.Substring(subStringItem.IndexOf(ipAddress), subStringItem.IndexOf("\n", subStringItem.IndexOf(ipAddress)) - subStringItem.IndexOf(ipAddress))}",
                        });
                    }
                    else
                    {
                        MessageBus.Send(new LogMessage()
                        {
                            Text = $"Full arp -a results: {arpOutput}",
                        });
                    }
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage()
                    {
                        Text = $"Unable to log Pings in [Mt30S.cs/IsActivated()]: {ex}",
                    });
                }
            });

            pingAndArpThread.IsBackground = true;
            pingAndArpThread.Start();
        }

        /// <summary>
        /// Records the retry choice before stopping, so the Disconnected state change raised by
        /// Stop already sees it. With false, StateChanged does not reconnect.
        /// </summary>
        public void Disconnect(bool autoRetry)
        {
            _autoRetry = autoRetry;

            if (_connection == null)
            {
                return;
            }

            Log.Log("Disconnecting.");
            _connection.Stop();
        }

        /// <summary>
        /// Async void so the heartbeat thread can call it without awaiting; all exceptions are
        /// caught here, since one escaping an async void method would end the process. It first
        /// checks the link with CheckControllerConnection, which may reconnect. It then blocks on
        /// the hub Heartbeat call and records the time only when that call ran to completion.
        /// </summary>
        public async void Heartbeat(string eventType)
        {
            try
            {
                await CheckControllerConnection();

                // The hub receives the controller name, location id, machine name, event type and
                // assembly version. With _hub null the call is skipped and no time is recorded.
                Task hubHeartbeatResponse = _hub?.Invoke("Heartbeat", Configuration.ControllerName, LocationId, Environment.MachineName, eventType, Assembly.GetExecutingAssembly().GetName().Version.ToString());
                hubHeartbeatResponse?.Wait();
                if (_hub != null && hubHeartbeatResponse != null && hubHeartbeatResponse.Status == TaskStatus.RanToCompletion)
                {
                    LogHeartbeat();
                }
                
            }
            catch (Exception exception)
            {
                Log.Log($"Exception during Heartbeat: {exception}");
            }
        }

        /// <summary>
        /// Echo round trip: sends an Echo request through the hub and waits for MessageReceived to
        /// see the echo come back from this connection's own id. The loop sleeps at most 11 times
        /// for one second (i from 0 to 10) and stops early once the flag is set. With no echo it
        /// reconnects, unless retry is on and the connection is not in the Connected state.
        /// </summary>
        private async Task CheckControllerConnection()
        {
            _controllerConnectionTestReceived = false;
            RemoteTransactionRequest request = new RemoteTransactionRequest()
            {
                Action = "Echo",
                Message = "Controller Connection Test"
            };
            try
            {
                _hub.Invoke("send", Configuration.ControllerName, LocationId, JsonConvert.SerializeObject(request));
            }
            catch (InvalidOperationException)
            {
                // The hub is down: no echo comes, and the Connect() below reconnects.
            }
            catch (NullReferenceException)
            {
                // No configuration: the Connect() below asks the cloud for it again.
            }
            for (int i = 0; i <= 10 && !_controllerConnectionTestReceived; i++)
            {
                Thread.Sleep(1000);
            }

            // While Reconnect() retries, it makes the next connection.
            if (!_controllerConnectionTestReceived && (!_autoRetry || _connection.State == ConnectionState.Connected))
            {
                await Connect();
            }
        }

        /// <summary>
        /// Writes the current local time as ASCII, formatted M/d/yyyy h:mm:ss tt, over the start of
        /// the heartbeat file.
        /// </summary>
        private void LogHeartbeat()
        {
            
            // On first creation the file gets an access rule allowing Modify for the Everyone
            // group, so processes under other accounts can also update it.
            if (!File.Exists(_lastHeartbeatLogPath))
            {
                File.Create(_lastHeartbeatLogPath).Close();
                DirectoryInfo heartbeatLog = new DirectoryInfo(_lastHeartbeatLogPath);
                DirectorySecurity security = heartbeatLog.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                heartbeatLog.SetAccessControl(security);
            }

            using (var fileStream = new  FileStream(_lastHeartbeatLogPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes($@"{DateTime.Now:M/d/yyyy h:mm:ss tt}");
                fileStream.Write(bytes, 0 ,bytes.Length);
                // Truncates the file to the bytes just written, so a shorter timestamp does not
                // leave the tail of a longer one behind.
                fileStream.SetLength(fileStream.Position);
            }
        }

        /// <summary>
        /// Full reconnect. It stops the current connection with retry off, loads configuration for
        /// the current environment, saves it as JSON to the default configuration file, picks the
        /// hub URL and calls Start. LocationUpdateStatus reports whether configuration was found;
        /// without configuration nothing is started.
        /// </summary>
        public async Task Connect()
        {
            // The assignment runs before the call, so _autoRetry is already false when Stop raises
            // Disconnected, and StateChanged does not start Reconnect.
            Disconnect(_autoRetry = false);

            if (!_cloudEnvironment.HasValue && !_isTestMode)
            {
                //By default use production unless test mode
                _cloudEnvironment = ServiceLayer.Environments.Production;
            }
            else if (!_cloudEnvironment.HasValue && _isTestMode)
            {
                _cloudEnvironment = ServiceLayer.Environments.Staging;
            }

            Configuration = ConfigurationManager.Manager.GetConfiguration(LocationId, _isTestMode, _cloudEnvironment, _cloudCustom, _tslCustom, _vtsCustom);
            MessageBus.Send(new LocationUpdateStatus() { Success = Configuration != null });

            if (Configuration != null)
            {
                if (!Directory.Exists(Path.GetDirectoryName(ConfigurationManager.Globals.DefaultConfigurationFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationManager.Globals.DefaultConfigurationFile));
                }
                // A failed write is only logged. The connection still goes ahead with the
                // configuration held in memory.
                try
                {
                    var serializer = new JavaScriptSerializer();
                    string configurationJson = serializer.Serialize(Configuration);
                    File.WriteAllText(ConfigurationManager.Globals.DefaultConfigurationFile, configurationJson);
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage()
                    {
                        Text = $"1: Error writing to configuration file: {ex}",
                    });
                }
            }
            else
            {
                Log.Log("Could not retrieve configuration. Please check the LocationID and try again.");
                return;
            }

            // Forces TLS 1.2 for this process's outgoing HTTPS connections, the hub included.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (_cloudEnvironment == null)
            {
                _url = _isTestMode ? CloudStaging : CloudProd;
            }
            else
            {
                // Production has no case of its own and reaches the default production URL. Custom
                // uses the endpoint from LocationIdUpdated, which may be empty.
                switch (_cloudEnvironment)
                {
                    case ServiceLayer.Environments.Staging:
                        _url = CloudStaging;
                        break;
                    case ServiceLayer.Environments.Staging2:
                        _url = CloudStaging2;
                        break;
                    case ServiceLayer.Environments.Dev:
                        _url = CloudDev;
                        break;
                    case ServiceLayer.Environments.Localhost:
                        _url = CloudLocalhost;
                        break;
                    case ServiceLayer.Environments.Sandbox:
                        _url = CloudSandbox;
                        break;
                    case ServiceLayer.Environments.System:
                        _url = CloudSystem;
                        break;
                    case ServiceLayer.Environments.Preview:
                        _url = CloudPreview;
                        break;
                    case ServiceLayer.Environments.Production2:
                        _url = CloudProd2;
                        break;
                    case ServiceLayer.Environments.StressTest:
                        _url = CloudStressTest;
                        break;
                    case ServiceLayer.Environments.Custom:
                        _url = _cloudCustom;
                        break;
                    default:
                        _url = CloudProd;
                        break;
                }
            }

            Log.Log($"Url set to: {_url}");
            await Start();
        }

        /// <summary>
        /// Handles connection state changes. Connected starts a fresh heartbeat thread and turns
        /// automatic retry on. Disconnected calls Reconnect only while retry is on, so stops made
        /// by Connect or by Disconnect(false) end without a retry.
        /// </summary>
        private async void StateChanged(StateChange change)
        {
            Log.Log($"{change.OldState} -> {change.NewState}");
            if (change.NewState == ConnectionState.Connected)
            {
                Log.Log($"Successfully Connected to {_url}");
                Log.Log($"Connected as UserName : {Configuration.Id}");
                if (_heartThread != null)
                    _heartThread.Abort();
                _heartThread = new Thread(() =>
                {
                    if (_startupFlag)
                    {
                        Heartbeat("Startup");
                        _startupFlag = false;
                    }
                    while (true)
                    {
                        // Sleeps one minute between heartbeats. The loop has no exit of its own;
                        // it ends when the next Connected state aborts the thread, or at process
                        // exit, since it is a background thread.
                        Thread.Sleep(new TimeSpan(0, 1, 0));
                        Heartbeat("Heartbeat");
                    }
                });
                _heartThread.IsBackground = true;
                _heartThread.Start();

                _autoRetry = true;
            }
            if (change.NewState == ConnectionState.Disconnected)
            {
                if (_autoRetry)
                {
                    Reconnect();
                }
            }
        }

        /// <summary>
        /// Logs a connection error with the current state. A null exception logs only the state
        /// line.
        /// </summary>
        private void ConnectionError(Exception ex)
        {
            Log.Log($"Error in connection. State: {_connection.State}");
            if (ex != null)
            {
                Log.Log($"Connection Exception: {ex}");
            }
        }

        /// <summary>
        /// On Closed with retry on, keeps calling Reconnect while the connection stays
        /// Disconnected. Each call sleeps 10 to 19 seconds on this thread before starting, so that
        /// delay paces the loop.
        /// </summary>
        private void ConnectionClosed()
        {
            if (!_autoRetry)
            {
                return;
            }

            while (_connection.State == ConnectionState.Disconnected)
            {
                Reconnect();
            }
        }

        private void ConnectionSlow()
        {
            Log.Log("Connection Slow");
        }

        private void ConnectionReconnecting()
        {
            Log.Log("Connection Reconnecting");
        }

        private void ConnectionReconnected()
        {
            Log.Log("Connection Reconnected");
            // A successful reconnect by the client library resets the retry counter.
            _retryAttempts = 0;
        }

        /// <summary>
        /// Tears down the previous proxy and connection, then builds a new one. Configuration must
        /// be set, because its Id goes into the UserName header. Errors from starting the
        /// connection go to ConnectionError instead of being thrown, so callers such as Reconnect
        /// carry on.
        /// </summary>
        private async Task Start()
        {
            if (_hub != null)
            {
                sendEvent.Dispose();
                _hub = null;
            }

            if (_connection != null)
            {
                _connection.StateChanged -= StateChanged;
                _connection.Closed -= ConnectionClosed;
                _connection.Error -= ConnectionError;
                _connection.ConnectionSlow -= ConnectionSlow;
                _connection.Reconnecting -= ConnectionReconnecting;
                _connection.Reconnected -= ConnectionReconnected;
                _connection.Stop(new TimeSpan(0, 0, 0, 3)); // 3 second timeout before disposal.
                _connection.TraceLevel = TraceLevels.None; // Frees the log file for the next connection.
                _connection.TraceWriter.Close();
                _connection = null;
            }

            // A new connection is created each time rather than restarting the old one, so each
            // handler is attached once per connection.
            _connection = new HubConnection(_url);
            EnableConnectionLogging();
            _connection.Headers.Add("UserName", Configuration.Id.ToString());
            _connection.StateChanged += StateChanged;
            _connection.Closed += ConnectionClosed;
            _connection.Error += ConnectionError;
            _connection.ConnectionSlow += ConnectionSlow;
            _connection.Reconnecting += ConnectionReconnecting;
            _connection.Reconnected += ConnectionReconnected;
            _hub = _connection.CreateHubProxy("DeviceHub");

            // Incoming "send" calls carry the sender's connection id and a JSON string; both are
            // passed on to MessageReceived.
            sendEvent = _hub.On<string, string>("send", MessageReceived);

            try
            {
                await _connection.Start();
            }
            catch (Exception ex)
            {
                ConnectionError(ex);
            }
        }

        /// <summary>
        /// Appends hub traces to the trace log: the stream is opened or created and moved to its
        /// end, and AutoFlush writes each trace line at once. The timer's first check runs
        /// immediately, then every 60 seconds.
        /// </summary>
        private void EnableConnectionLogging()
        {
            FileStream fileStream = new FileStream(SignalRLogPath, FileMode.OpenOrCreate);
            fileStream.Position = fileStream.Length;
            StreamWriter streamWriter = new StreamWriter(fileStream) { AutoFlush = true };
            _connection.TraceLevel = TraceLevels.All;
            _connection.TraceWriter = streamWriter;
            _logMonitorTimer = new Timer(ManageConnectionLogs, null, 0, 60000);
        }

        /// <summary>
        /// Timer callback that rolls the trace log once it is too large. Tracing is turned off and
        /// the writer closed first, so LogFileManager can move the file. A new stream is then
        /// opened at the end of the fresh log, and tracing resumes.
        /// </summary>
        private void ManageConnectionLogs(object state)
        {
            if (_logFileManager != null && _logFileManager.IsOverMaxLogSize())
            {
                _connection.TraceLevel = TraceLevels.None;
                _connection.TraceWriter.Close();
                _logFileManager.RollLogFile();
                FileStream fileStream = new FileStream(SignalRLogPath, FileMode.OpenOrCreate);
                fileStream.Position = fileStream.Length;
                StreamWriter streamWriter = new StreamWriter(fileStream) { AutoFlush = true };
                _connection.TraceWriter = streamWriter;
                _connection.TraceLevel = TraceLevels.All;
            }
        }

        /// <summary>
        /// Entry point for hub "send" calls; the JSON is read into a RemoteTransactionRequest with
        /// null values ignored. A request whose type needs an amount but carries 0 gets an Invalid
        /// Amount result at once. Otherwise the Action picks the handler, and actions not listed
        /// are ignored.
        /// </summary>
        private void MessageReceived(string from, string msg)
        {
            Log.Log($"URL set: {_url}");
            Log.Log($"Message Received From - {from} - Message - {msg}");
            RemoteTransactionRequest request = JsonConvert.DeserializeObject<RemoteTransactionRequest>(msg,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                }
            );
            if (request.Data != null && request.Data.Amount == 0 && AmountRequired(request.Data.TransactionType))
            {
                var invalidAmountResponse = new RemoteTransactionRequest
                {
                    Action = "Result",
                    Success = false,
                    ResultFields = new ResultsFields(CreateNewEasyIntegrator())
                    {
                        ResultStatus = false,
                        ResultMessage = "Invalid Amount."
                    }
                };
                string failure = JsonConvert.SerializeObject(invalidAmountResponse);
                _hub.Invoke("Send", from, failure);
            }
            else
            {
                switch (request.Action)
                {
                    case "Transaction":
                        request.Data.From = from;
                        // Configuration is reloaded with the request's own test-mode flag, so each
                        // transaction uses current device settings, and the auto close-batch
                        // settings are refreshed along with it.
                        Configuration = ConfigurationManager.Manager.GetConfiguration(LocationId, request.TestMode, _cloudEnvironment, _cloudCustom, _tslCustom, _vtsCustom);
                        UpdateAutoCloseBatchSettings(GetAutoCloseBatchSettings());
                        request.Data.IsTestMode = request.TestMode; // Set Test Mode
                        TransactionDetails origTransDetails = null;
                        // A referenced earlier transaction is looked up. The caller's reference
                        // moves to OriginalTransRef. When the lookup finds a stored unique id,
                        // that id replaces UniqueTransRef and brings its card expiry date along.
                        if (!string.IsNullOrWhiteSpace(request.Data.UniqueTransRef))
                        {
                            ServiceLayer service = new ServiceLayer();
                            service.TestMode = request.Data.IsTestMode;
                            request.Data.OriginalTransRef = request.Data.UniqueTransRef;
                            origTransDetails = service.GetUniqueTransRef(request.Data.UniqueTransRef);
                            if (!string.IsNullOrWhiteSpace(origTransDetails?.UniqueTransId))
                            {
                                request.Data.UniqueTransRef = origTransDetails.UniqueTransId;
                                request.Data.ExpDate = origTransDetails.AccountExpiryDate;
                            }
                        }
                        Log.Log(request.Data.TransactionType);
                        // Each request runs on its own background thread, so the hub callback
                        // returns at once, and the thread keeps its own Ei in the thread-local
                        // slot.
                        switch (request.Data.TransactionType)
                        {
                            case "ShowForm":
                                var showThread = new Thread(() => ShowForm(request.Data)) { IsBackground = true };
                                showThread.Start();
                                break;
                            case "DisplayText":
                                var displayThread = new Thread(() => DisplayText(request.Data, request.TransactionId, request.UniqueTransId)) { IsBackground = true };
                                displayThread.Start();
                                break;
                            default:
                                var transactionThread = new Thread(() => ProcessTransaction(request.Data, origTransDetails, request.TransactionId, request.UniqueTransId)) { IsBackground = true };
                                transactionThread.Start();
                                break;
                        }

                        break;
                    // Replies with the message text plus the controller name and the UTC time. An
                    // echo that came from this very connection is the answer to
                    // CheckControllerConnection and marks the connection test as passed.
                    case "Echo":
                        {
                            var echoResponse = new RemoteTransactionRequest { Success = true, Action = "Echo", Message = request.Message + " echoed from " + Configuration.ControllerName + " at " + DateTime.UtcNow };
                            string response = JsonConvert.SerializeObject(echoResponse);
                            Log.Log(response);
                            _hub.Invoke("send", from, response);

                            if (from.Equals(_connection.ConnectionId))
                            {
                                _controllerConnectionTestReceived = true;
                            }

                            break;
                        }
                    // Cancel needs a device name; without one the request is dropped.
                    case "CancelTransaction":
                        if (string.IsNullOrWhiteSpace(request.Data.DeviceName))
                        {
                            break;
                        }
                        MessageBus.Send(new DeviceSoftwareCancel
                        {
                            DeviceFriendlyName = request.Data.DeviceName,
                        });
                        break;
                    case "AbortTransaction":
                        MessageBus.Send(new DeviceAbortCurrent
                        {
                            DeviceName = request.Data.DeviceName,
                        });
                        break;
                    // SetTime, Reboot and Ping read request.Data.From, which this method fills
                    // only for Transaction actions, so for these actions it is whatever the
                    // message carried.
                    case "SetTime":
                        SetTime(request, from);
                        break;
                    case "Reboot":
                        Reboot(request, from);
                        break;
                    case "Ping":
                        // Ping reloads configuration and answers Configuration not found when
                        // there is none, before touching any device.
                        Configuration = ConfigurationManager.Manager.GetConfiguration(LocationId, request.TestMode, _cloudEnvironment, _cloudCustom, _tslCustom, _vtsCustom);
                        if (Configuration == null)
                        {
                            string failures = JsonConvert.SerializeObject(new RemoteTransactionRequest()
                            {
                                Action = "Result",
                                Success = false,
                                ResultFields = new ResultsFields(Ei)
                                {
                                    ResultStatus = false,
                                    ResultMessage = "Configuration not found.",
                                }
                            });
                            _hub.Invoke("Send", from, failures);
                            break;
                        }
                        Ping(request, from);
                        break;
                }
            }
        }

        /// <summary>
        /// Decides whether a zero amount is invalid for a transaction type; a null type needs no
        /// amount. Matching is a case-insensitive substring test, so "CreditVoid", "VoidSale" and
        /// "AutoCloseBatch" need no amount, while "CreditSale" does.
        /// </summary>
        public bool AmountRequired(string transactionType)
        {
            return transactionType != null && !transactionType.ToLower().Contains("void") && !transactionType.ToLower().Contains("signature")
                   && !transactionType.ToLower().Contains("displaytext") && !transactionType.ToLower().Contains("creditsavecard")
                   && !transactionType.ToLower().Contains("ping")
                   && !transactionType.ToLower().Contains("echo") && !transactionType.ToLower().Contains("reboot")
                   && !transactionType.ToLower().Contains("settime") && !transactionType.ToLower().Contains("closebatch");
        }

        /// <summary>
        /// Builds a throwaway integrator for the Invalid Amount reply without assigning Ei, so the
        /// integrator of a running transaction is not replaced.
        /// </summary>
        private IEasyIntegrator CreateNewEasyIntegrator()
        {
            var easyIntegrator = new EasyIntegrator
            {
                DocParams = StaticMethods.BuildParamsDocument(new XmlDocument().OuterXml)
            };
            easyIntegrator.TransFields = new TransFields(easyIntegrator);
            easyIntegrator.ResultsFields = new ResultsFields(easyIntegrator);
            easyIntegrator.Utilities = new Utilities(easyIntegrator);
            easyIntegrator.ConfigFields = new ConfigFields(easyIntegrator);
            easyIntegrator.CommunicationFields = new CommunicationFields(easyIntegrator);
            return easyIntegrator;
        }

        /// <summary>
        /// Sets the device clock. It builds a new integrator through Ei, picks the named or default
        /// device, and needs that device to implement IPax. The value sent is the local time as 14
        /// digits, year through seconds. The result, or Could not load device, goes back to from.
        /// </summary>
        private void SetTime(RemoteTransactionRequest request, string from)
        {
            Ei = new EasyIntegrator
            {
                DocParams = StaticMethods.BuildParamsDocument(new XmlDocument().OuterXml)
            };
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            Ei.TransFields = new TransFields(Ei) { AmountTotal = 0 };
            Ei.ResultsFields = new ResultsFields(Ei);
            Ei.Utilities = new Utilities(Ei);
            Ei.ConfigFields = new ConfigFields(Ei);
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            // Named device first, else the device flagged as default.
            Device device = Configuration.Devices.FirstOrDefault(d => d.DeviceName.Equals(request.Data.DeviceName)) ?? Configuration.Devices.FirstOrDefault(d => d.IsDefault);
            IPax pax = DeviceFinder.GetDevice(device, request.Data.From, Ei) as IPax;
            var response = new RemoteTransactionRequest
            {
                Action = "Result"
            };
            if (pax == null)
            {
                response.Success = false;
                response.ErrorMessage = "Could not load device.";
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = false
                };
            }
            else
            {
                // SetVar returns whether the device accepted the new time; that Boolean becomes
                // both Success and ResultStatus.
                bool setResult = pax.SetVar("dateTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
                response.Success = setResult;
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = setResult,
                    ResultMessage = setResult ? "Successful Set Time." : "Unsuccessful Set Time."
                };
            }
            string responseJson = JsonConvert.SerializeObject(response);
            _hub.Invoke("Send", from, responseJson);
        }

        /// <summary>
        /// Same setup as SetTime, but any remote device will do. The reply reports the Boolean
        /// returned by Reboot.
        /// </summary>
        private void Reboot(RemoteTransactionRequest request, string from)
        {
            Ei = new EasyIntegrator
            {
                DocParams = StaticMethods.BuildParamsDocument(new XmlDocument().OuterXml)
            };
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            Ei.TransFields = new TransFields(Ei) { AmountTotal = 0 };
            Ei.ResultsFields = new ResultsFields(Ei);
            Ei.Utilities = new Utilities(Ei);
            Ei.ConfigFields = new ConfigFields(Ei);
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            Device device = Configuration.Devices.FirstOrDefault(d => d.DeviceName.Equals(request.Data.DeviceName)) ?? Configuration.Devices.FirstOrDefault(d => d.IsDefault);
            IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, request.Data.From, Ei);
            var response = new RemoteTransactionRequest
            {
                Action = "Result"
            };
            if (remoteDevice == null)
            {
                response.Success = false;
                response.ErrorMessage = "Could not load device.";
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = false
                };
            }
            else
            {
                bool rebootResult = remoteDevice.Reboot();
                response.Success = rebootResult;
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = rebootResult,
                    ResultMessage = rebootResult ? "Successful device reboot." : "Unsuccessful device reboot."
                };
            }
            string responseJson = JsonConvert.SerializeObject(response);
            _hub.Invoke("Send", from, responseJson);
        }

        /// <summary>
        /// Same setup as Reboot; the reply reports the result of CheckConnection as a device ping.
        /// </summary>
        private void Ping(RemoteTransactionRequest request, string from)
        {
            Ei = new EasyIntegrator
            {
                DocParams = StaticMethods.BuildParamsDocument(new XmlDocument().OuterXml)
            };
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            Ei.TransFields = new TransFields(Ei) { AmountTotal = 0 };
            Ei.ResultsFields = new ResultsFields(Ei);
            Ei.Utilities = new Utilities(Ei);
            Ei.ConfigFields = new ConfigFields(Ei);
            Ei.CommunicationFields = new CommunicationFields(Ei)
            {
                TranslogTest = request.TestMode,
                InTestMode = request.TestMode
            };
            Device device = Configuration.Devices.FirstOrDefault(d => d.DeviceName.Equals(request.Data.DeviceName)) ?? Configuration.Devices.FirstOrDefault(d => d.IsDefault);
            IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, request.Data.From, Ei);
            var response = new RemoteTransactionRequest
            {
                Action = "Result"
            };
            if (remoteDevice == null)
            {
                response.Success = false;
                response.ErrorMessage = "Could not load device.";
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = false
                };
            }
            else
            {
                bool pingResult = remoteDevice.CheckConnection();
                response.Success = pingResult;
                response.ResultFields = new ResultsFields(Ei)
                {
                    ResultStatus = pingResult,
                    ResultMessage = pingResult ? "Successful device ping." : "Unsuccessful device ping."
                };

            }
            string responseJson = JsonConvert.SerializeObject(response);
            _hub.Invoke("Send", from, responseJson);
        }

        /// <summary>
        /// Shows text on a device. A missing device gets the invalid-device reply. An unreachable
        /// one is written to the translog with an empty device id and null transaction fields, then
        /// reported as Could not connect. Otherwise the device is brought online and shows the
        /// text, and the result is logged and sent with whatever message the device left in
        /// Ei.ResultsFields.
        /// </summary>
        private void DisplayText(Transaction trans, Guid transactionId, string uniqueTransId)
        {
            LogDeviceTransactionData(trans);
            ServiceLayer service = new ServiceLayer();
            service.TestMode = trans.IsTestMode;
            try
            {
                XmlDocument xml = new XmlDocument();
                Ei = new EasyIntegrator
                {
                    DocParams = StaticMethods.BuildParamsDocument(xml.OuterXml)
                };
                Ei.TransFields = new TransFields(Ei) { TransType = "DisplayText", text = trans.DisplayText };
                Ei.ResultsFields = new ResultsFields(Ei);
                Ei.Utilities = new Utilities(Ei);
                Ei.ConfigFields = new ConfigFields(Ei);
                Ei.CommunicationFields = new CommunicationFields(Ei)
                {
                    TranslogTest = trans.IsTestMode
                };

                Device device = Configuration.Devices.FirstOrDefault(d => d.DeviceName.Equals(trans.DeviceName)) ?? Configuration.Devices.FirstOrDefault(d => d.IsDefault);
                IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, trans.From, Ei);
                if (remoteDevice == null)
                {
                    SendInvalidDeviceError(trans.From);
                    return;
                }
                if (!remoteDevice.CheckConnection())
                {
                    RemoteTransactionRequest connectFailedResult = new RemoteTransactionRequest()
                    {
                        Action = "Result",
                        Success = false,
                        ErrorMessage = "Could not connect to device.",
                        ResultFields = new ResultsFields(_ei)
                        {
                            ResultStatus = false,
                            ResultMessage = "Could not connect to device.",
                            UniqueTransID = uniqueTransId,
                            TransactionType = "DisplayText",
                        }
                    };
                    service.LogToTsl(connectFailedResult.ResultFields, Guid.Empty, string.Empty, trans.DeviceName, transactionId, uniqueTransId, null, DateTime.UtcNow, string.Empty, GetComputerId(LocationId), false);
                    _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(connectFailedResult));
                    return;
                }
                remoteDevice.Online();
                bool displayResult = remoteDevice.DisplayText(trans.DisplayText);

                ResultsFields results = new ResultsFields(Ei)
                {
                    ResultStatus = displayResult,
                    TransactionType = "DisplayText",
                    UniqueTransID = uniqueTransId,
                    ResultMessage = Ei.ResultsFields.ResultMessage
                };

                service.LogToTsl(results, remoteDevice.DeviceId, string.Empty, remoteDevice.DeviceName, transactionId, uniqueTransId, Ei.TransFields, DateTime.UtcNow, string.Empty, GetComputerId(LocationId), false);


                var displayResponse = new RemoteTransactionRequest()
                {
                    Action = "Result",
                    Success = displayResult,
                    ResultFields = results
                };
                _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(displayResponse));
            }
            catch (Exception exception)
            {
                // Any exception is written to the translog and sent back, with the full exception
                // text in ResultMessage and its message in ErrorMessage.
                RemoteTransactionRequest failedResult = new RemoteTransactionRequest()
                {
                    Action = "Result",
                    Success = false,
                    ErrorMessage = exception.Message,
                    ResultFields = new ResultsFields(_ei)
                    {
                        ResultStatus = false,
                        ResultMessage = exception.ToString()
                    }
                };
                service.LogToTsl(failedResult.ResultFields, Guid.Empty, string.Empty, trans.DeviceName, transactionId, uniqueTransId, null, DateTime.UtcNow, string.Empty, GetComputerId(LocationId), false);
                _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(failedResult));
            }
        }

        /// <summary>
        /// Shows a form with up to four buttons. The form definition is copied into Ei before the
        /// device call. The pressed button comes back through Ei.FormFields.Result into the
        /// request's FormFields, which form the reply. Unlike DisplayText, nothing is written to
        /// the translog.
        /// </summary>
        private void ShowForm(Transaction trans)
        {
            LogDeviceTransactionData(trans);
            try
            {
                XmlDocument xml = new XmlDocument();
                Ei = new EasyIntegrator
                {
                    DocParams = StaticMethods.BuildParamsDocument(xml.OuterXml)
                };
                Ei.TransFields = new TransFields(Ei) { TransType = "ShowForm" };
                Ei.ResultsFields = new ResultsFields(Ei);
                Ei.Utilities = new Utilities(Ei);
                Ei.ConfigFields = new ConfigFields(Ei);
                Ei.CommunicationFields = new CommunicationFields(Ei)
                {
                    TranslogTest = trans.IsTestMode
                };

                if (trans.FormFields != null)
                {
                    Ei.FormFields = new FormFields(Ei)
                    {
                        Button1Text = trans.FormFields.Button1Text,
                        Button2Text = trans.FormFields.Button2Text,
                        Button3Text = trans.FormFields.Button3Text,
                        Button4Text = trans.FormFields.Button4Text,
                        Title = trans.FormFields.Title,
                        Message = trans.FormFields.Message
                    };
                }

                Device device = Configuration.Devices.FirstOrDefault(d => d.DeviceName.Equals(trans.DeviceName)) ?? Configuration.Devices.FirstOrDefault(d => d.IsDefault);
                IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, trans.From, Ei);
                if (remoteDevice == null)
                {
                    SendInvalidDeviceError(trans.From);
                    return;
                }

                if (!remoteDevice.CheckConnection())
                {
                    var transRequest = new RemoteTransactionRequest()
                    {
                        Action = "Result",
                        Success = false,
                        ErrorMessage = "Could not connect to device.",
                        ResultFields = new ResultsFields()
                        {
                            ResultStatus = false,
                            ResultMessage = "Could not connect to device.",
                        }
                    };

                    _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(transRequest));
                    return;
                }

                remoteDevice.Online();
                // Resets the results, so the device fills an empty set during ShowForm.
                Ei.ResultsFields = new ResultsFields(Ei);

                remoteDevice.ShowForm();
                // When the request has no form definition, Ei.FormFields is never set here, and
                // the reply's FormFields is null.
                if (trans.FormFields != null)
                {
                    trans.FormFields.Result = Ei.FormFields.Result;
                }


                var response = new RemoteTransactionRequest()
                {
                    Action = "Result",
                    Success = true,
                    FormFields = trans.FormFields
                };
                _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(response));
            }
            catch (Exception exception)
            {
                RemoteTransactionRequest failedResult = new RemoteTransactionRequest()
                {
                    Action = "Result",
                    Success = false,
                    ErrorMessage = exception.Message,
                    ResultFields = new ResultsFields()
                    {
                        ResultStatus = false,
                        ResultMessage = exception.ToString()
                    }
                };
                _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(failedResult));
            }
        }

        /// <summary>
        /// Runs one device transaction on its own thread, using the named device or else the
        /// default one. A missing transaction id makes InitiateRemoteTransaction run first to
        /// obtain both ids. Ei is then filled from the request, so the result handlers that run
        /// later can read its transaction type, tip and close-batch fields.
        /// </summary>
        private void ProcessTransaction(Transaction trans, TransactionDetails origTransDetails, Guid transactionId, string uniqueTransId)
        {
            LogDeviceTransactionData(trans);
            try
            {
                var device = Configuration?.Devices.FirstOrDefault(d => d.DeviceName.Equals(trans.DeviceName)) ?? Configuration?.Devices.FirstOrDefault(d => d.IsDefault);
                // Guid.Empty means the request arrived without ids. A null device throws here, and
                // the catch below handles it.
                if (transactionId == Guid.Empty)
                {
                    ServiceLayer service = new ServiceLayer { TestMode = trans.IsTestMode};
                    var response = service.InitiateRemoteTransaction(trans, LocationId, device.DeviceName);
                    transactionId = response.Result.TransactionId;
                    uniqueTransId = response.Result.UniqueTransId;
                }
                XmlDocument xml = new XmlDocument();
                Ei = new EasyIntegrator
                {
                    DocParams = StaticMethods.BuildParamsDocument(xml.OuterXml)
                };
                // Carries everything the device and the result handlers need: amount, type,
                // references, keyed card data, billing address, cashier and the level-2 fields.
                Ei.TransFields =
                    new TransFields(Ei)
                    {
                        AmountTotal = trans.Amount,
                        TransType = trans.TransactionType,
                        UniqueTransRef = trans.UniqueTransRef,
                        AccountData = trans.AccountNumber,
                        AccountExpirationDate = trans.ExpDate,
                        BillingName = trans.BillingName,
                        BillingStreetAddress = trans.Street,
                        BillingZip = trans.Zip,
                        CVVNumber = trans.CVV,
                        ApprovalNumber = trans.VoiceAuthCode,
                        TransactionReference = trans.TransactionRef,
                        Cashier = trans.Cashier,
                        OriginalUniqueTransRef = trans.OriginalTransRef,
                        Level2CustomerCode = trans.Level2CustomerCode,
                        Level2OrderNumber = trans.Level2OrderNumber,
                        Level2Tax = trans.Level2Tax
                    };
                Ei.ResultsFields = new ResultsFields(Ei);
                Ei.Utilities = new Utilities(Ei);
                // The level-2 and transaction-recovery switches come from the location
                // configuration.
                Ei.ConfigFields = new ConfigFields(Ei)
                {
                    UseLevel2 = Configuration.Level2Enabled,
                    UseTransactionRecovery = Configuration.TransactionRecoveryEnabled
                };
                Ei.CommunicationFields = new CommunicationFields(Ei) { TranslogTest = trans.IsTestMode };

                IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, trans.From, Ei);
                // The IPax test runs before the null check; for a null device it is simply false.
                bool isPax = remoteDevice is IPax;

                if (remoteDevice == null)
                {
                    SendInvalidDeviceError(trans.From);
                    return;
                }

                remoteDevice.UniqueTransId = uniqueTransId;
                remoteDevice.TransactionId = transactionId;

                // Reachability is checked differently by type. One type is asked IsActive, another
                // skips the check entirely, and every other device must pass CheckConnection. The
                // empty branch only lets execution continue.
                if (remoteDevice.GetType() == typeof(S80))
                {
                    if (!remoteDevice.IsActive())
                    {
                        SendDeviceConnectError(trans.From);
                        return;
                    }
                }
                else if (remoteDevice.GetType() == typeof(Mt30S) || remoteDevice.CheckConnection())
                {
                }
                else
                {
                    SendDeviceConnectError(trans.From);
                    return;
                }

                remoteDevice.Online();

                // A signature request clears _ignoreSignature so the signature-captured handlers
                // forward the result. Every other type goes through DoTransaction with the
                // original transaction details, which may be null.
                if (trans.TransactionType == RequestSignature)
                {
                    _ignoreSignature = false;
                    remoteDevice.RequestSignature();
                }
                else
                {
                    // IPax devices also receive the original transaction reference before the
                    // transaction runs.
                    if (isPax)
                    {
                        ((IPax)remoteDevice).OriginalTransRef = trans.OriginalTransRef;
                    }
                    
                    remoteDevice.DoTransaction(origTransDetails);
                }
            }
            catch (Exception exception)
            {
                // The failure is logged, written to the translog with an empty device id, and
                // reported to the requester as a failed result.
                Log.Log($"Exception while processing transaction : {exception.Message} {Environment.NewLine} {exception.StackTrace}");
                ServiceLayer service = new ServiceLayer();
                RemoteTransactionRequest failedResult = new RemoteTransactionRequest()
                {
                    Success = false,
                    ErrorMessage = $"Error: {exception.Message}",
                    ResultFields = new ResultsFields(Ei)
                    {
                        ResultStatus = false

                    },
                    Action = "Result"
                };
                service.LogToTsl(failedResult.ResultFields, Guid.Empty, string.Empty, trans.DeviceName, transactionId, uniqueTransId, Ei.TransFields, DateTime.UtcNow, string.Empty, GetComputerId(LocationId), false);

                _hub.Invoke("Send", trans.From, JsonConvert.SerializeObject(failedResult));
            }
            finally
            {
                // Clears the swiped card data held in Ei, whether the transaction succeeded or
                // failed.
                if (Ei != null)
                {
                    Ei.Swipe = string.Empty;
                }
            }
        }

        /// <summary>
        /// Reply used when no device could be resolved; it points the user to the device
        /// configuration in the merchant portal.
        /// </summary>
        private void SendInvalidDeviceError(string from)
        {
            var result = new RemoteTransactionRequest
            {
                Action = "Result",
                Success = false,
                ErrorMessage = "Invalid device.",
                ResultFields = new ResultsFields(_ei)
                {
                    ResultStatus = false,
                    ResultMessage = "Invalid device - Check configuration in Merchant Portal and try again."
                }
            };

            _hub.Invoke("Send", from, JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Connection-failure reply. A non-empty errorMessage replaces the generic Device
        /// connectivity error text.
        /// </summary>
        private void SendDeviceConnectError(string from, string errorMessage = null)
        {
            bool customErrorMessageExists = !string.IsNullOrEmpty(errorMessage);

            var result = new RemoteTransactionRequest
            {
                Action = "Result",
                Success = false,
                ErrorMessage = "Could not connect to device.",
                ResultFields = new ResultsFields(_ei)
                {
                    ResultStatus = false,
                    ResultMessage = customErrorMessageExists ? errorMessage : "Device connectivity error.",
                }
            };

            _hub.Invoke("Send", from, JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Logs OS, account and network details once at startup. The interface name and all DNS
        /// servers are repeated for each unicast address, so an interface with two addresses and
        /// three DNS servers logs its DNS list twice.
        /// </summary>
        private void LogEnvironment()
        {
            Log.Log($"----ENVIRONMENT: OS = {GetOSName()}");
            Log.Log($"----ENVIRONMENT: Service Pack = {Environment.OSVersion.ServicePack}");
            Log.Log($"----ENVIRONMENT: UserDomainName = {Environment.UserDomainName}");
            Log.Log($"----ENVIRONMENT: UserName = {Environment.UserName}");
            Log.Log($"----ENVIRONMENT: Service Run As = {WindowsIdentity.GetCurrent()?.Name}");
            Log.Log($"----ENVIRONMENT: UserInteractive = {Environment.UserInteractive}");

            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                var ipProperties = networkInterface.GetIPProperties();
                foreach (var ipInfo in ipProperties.UnicastAddresses)
                {
                    Log.Log($"----ENVIRONMENT: Network Interface {networkInterface.Name}");
                    Log.Log($"----ENVIRONMENT: IP Address = {ipInfo.Address}");
                    Log.Log($"----ENVIRONMENT: Subnet Mask = {ipInfo.IPv4Mask}");
                    foreach (var item in ipProperties.DnsAddresses)
                    {
                        Log.Log($"----ENVIRONMENT: DNS Server = {item}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the OS caption through WMI and takes the first result; no result gives "Unknown".
        /// </summary>
        private string GetOSName()
        {
            try
            {
                return (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault()?.ToString() ?? "Unknown";
            }
            catch (NotImplementedException)
            {
                // WMI is Windows-only.
                return Environment.OSVersion.ToString();
            }
        }

        /// <summary>
        /// Logs the requested device and the transaction details. All exceptions are caught, so
        /// this logging cannot stop a transaction.
        /// </summary>
        private void LogDeviceTransactionData(Transaction transaction)
        {
            try
            {
                if (Configuration?.Devices != null)
                {
                    var device = Configuration.Devices.FirstOrDefault(d => d.DeviceName == transaction.DeviceName);
                    if (device != null)
                    {
                        Log.Log($"----ENVIRONMENT: Device Name: {device.DeviceName ?? "Null"}");
                        Log.Log($"----ENVIRONMENT: Device IP: {device.IpAddress ?? "Null"}");
                        Log.Log($"----ENVIRONMENT: Device Port: {device.TcpPort ?? "Null"}");
                        Log.Log($"----ENVIRONMENT: Device Type: {device.DeviceType ?? "Null"}");
                    }
                    else
                    {
                        Log.Log("----ENVIRONMENT: Null device information");
                    }
                }
                else
                {
                    Log.Log("Configurations.Devices is null");
                }

                if (transaction != null)
                {
                    Log.Log($"----ENVIRONMENT: Transaction Type: {transaction.TransactionType ?? "Null"}");
                    Log.Log($"----ENVIRONMENT: Amount Total: {transaction.Amount}");
                }
                else
                {
                    Log.Log("Transaction data is null");
                }
            }
            catch (Exception exception)
            {
                Log.Log($"Can't Log Transactions or Device Exception: {exception}");
            }
        }

        /// <summary>
        /// Retries after a dropped connection. It unhooks StateChanged and Error from the old
        /// connection, waits a random 10 to 19 seconds, then builds a new connection with Start.
        /// The sleep blocks the calling thread, because it comes before the first await.
        /// </summary>
        private async void Reconnect()
        {
            _connection.StateChanged -= StateChanged;
            _connection.Error -= ConnectionError;
            int random = new Random(DateTime.Now.TimeOfDay.Milliseconds).Next(MinSeconds, MaxSeconds) * 1000;
            Log.Log($"Connection failed, waiting {random/1000} seconds before trying again");
            Thread.Sleep(random);
            await Start();
        }

        /// <summary>
        /// Returns the computer id for a location, read from Computer.txt in a per-location folder
        /// under the machine-wide application data folder. Only non-empty values are cached. A
        /// missing, empty or unreadable file gives null or empty text and is read again on the next
        /// call.
        /// </summary>
        private string GetComputerId(string locationId)
        {
            if (_computerIds.ContainsKey(locationId))
            {
                return _computerIds[locationId];
            }

            string computerIdDirectory = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\GalriNex\Updater\{locationId}";
            string computerIdFile = $@"{computerIdDirectory}\Computer.txt";
            string computerId = null;
            if (Directory.Exists(computerIdDirectory) && File.Exists(computerIdFile))
            {
                try
                {
                    computerId = System.IO.File.ReadAllText(computerIdFile);
                    if (!string.IsNullOrEmpty(computerId))
                    {
                        _computerIds[locationId] = computerId;
                    }
                }
                catch (Exception ex)
                {
                    MessageBus.Send(new LogMessage { Text = $"Error reading Computer ID from file: {ex}" });
                }
            }

            return computerId;
        }
    }
}
