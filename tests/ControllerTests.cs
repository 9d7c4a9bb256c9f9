using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cloud;
using DeviceManager;
using HardwareLibrary;
using Implementations;
using IngenicoTerminal;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using PaxTerminal;
using Xunit;
using ZalraVex.Interface;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// The controller as it is run (DeviceManager.exe under Mono, in its own process: it keeps threads and static
    /// state for its life), started from the saved configuration file at a location of its own in the cloud stand-in,
    /// with its devices on PAX and Ingenico stand-ins, and driven by a POS through the hub.
    /// </summary>
    [Collection("Cloud")]
    public class ControllerTests : IDisposable
    {
        static readonly string ConfigFile = ConfigurationManager.Globals.DefaultConfigurationFile;
        static readonly string LogFolder = Logging.Logger.GetLogPath();
        readonly CloudFixture _cloud;
        /// <summary>
        /// Eight hex characters make this test's location id, "LOC-CTL-" + tag, unique in the
        /// shared cloud.
        /// </summary>
        readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string _controllerId = Guid.NewGuid().ToString();
        /// <summary>
        /// A key from 100000 to 999998, so that batches posted by this test's controller can be
        /// picked out by LocationKey.
        /// </summary>
        readonly int _locationKey = new Random().Next(100000, 999999);
        readonly int _paxPort = FreePort(), _ictPort = FreePort();
        readonly PaxTerminalServer _pax;
        readonly IngenicoTerminalServer _ict;
        readonly string _workDir = Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the test is built, before Start overwrites the file; Dispose writes it back,
        /// or deletes the file if there was none.
        /// </summary>
        readonly string _savedConfig = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
        /// <summary>
        /// Collects the process's standard output and error, which arrive on reader threads; it is
        /// read through Output under the same lock.
        /// </summary>
        readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Filled by the hub handler's thread and drained by Reply, which blocks until a reply
        /// comes.
        /// </summary>
        readonly BlockingCollection<JObject> _replies = new BlockingCollection<JObject>();
        Process _controller;
        HubConnection _pos;
        IHubProxy _posHub;
        JObject _location;

        public ControllerTests(CloudFixture cloud)
        {
            _cloud = cloud;
            _pax = new PaxTerminalServer(_paxPort);
            _pax.Start();
            _ict = new IngenicoTerminalServer(_ictPort);
            _ict.Start();
            Directory.CreateDirectory(_workDir);
            // The configuration file's folder may not exist on a fresh machine, and Start writes
            // the file there.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        }

        public void Dispose()
        {
            Stop();
            _pos?.Dispose();
            _pax.Stop();
            _ict.Stop();
            // Removes the cloned location from the server's Locations array, so the shared data
            // does not grow with each test.
            _location?.Remove();
            Directory.Delete(_workDir, true);
            ServiceLayer.CloudEnvironment = null;
            ServiceLayer.CustomCloudEnvironment = ServiceLayer.CustomTSLEnvironment = null;
            if (_savedConfig == null) File.Delete(ConfigFile);
            else File.WriteAllText(ConfigFile, _savedConfig);
        }

        string LocationId => "LOC-CTL-" + _tag;

        /// <summary>DeviceManager.exe in its own output folder (beside its .config), built like these tests.</summary>
        static string Program
        {
            get
            {
                // The trailing slash is trimmed so that DirectoryInfo names the last folder. For
                // root/Tests/bin/Debug/net48 this gives
                // root/DeviceManager/bin/Debug/net48/DeviceManager.exe.
                var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
                return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "DeviceManager", "bin", bin.Parent.Name, bin.Name, "DeviceManager.exe");
            }
        }

        string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>
        /// This test's location in that cloud: LOC-1001's, with its own ids, its devices on this test's stand-ins, a device
        /// of a type no driver takes ("Unknown"), an S80 nothing answers ("Offline"), and no automatic close batch.
        /// </summary>
        void AddLocation(CloudServer server, string cloudUrl, Action<JObject> change = null)
        {
            // DeepClone keeps LOC-1001 itself as it is, for the other tests that read it.
            _location = (JObject)server.FindLocation("LOC-1001").DeepClone();
            _location["LocationId"] = LocationId;
            var configuration = (JObject)_location["Configuration"];
            configuration["Id"] = _controllerId;
            configuration["LocationId"] = LocationId;
            configuration["LocationKey"] = _locationKey;
            // The endpoint is saved with a trailing slash, just as Start writes it in the
            // configuration file.
            configuration["CustomCloudEndpoint"] = cloudUrl + "/";
            var devices = (JArray)configuration["Devices"];
            foreach (var device in devices.Where(d => (string)d["TcpPort"] == "10009")) device["TcpPort"] = _paxPort.ToString();
            devices.Single(d => (string)d["DeviceType"] == "ICT250")["TcpPort"] = _ictPort.ToString();
            devices.Add(JObject.FromObject(new { Id = Guid.NewGuid(), DeviceType = "Unknown", DeviceName = "Unknown", IsActive = true }));
            // A free port has no listener, so this S80 never answers and requests to it hit the
            // connectivity error.
            devices.Add(JObject.FromObject(new { Id = Guid.NewGuid(), DeviceType = "S80", DeviceName = "Offline", IpAddress = "127.0.0.1", TcpPort = FreePort().ToString(), IsActive = true }));
            _location["CloseBatchSettings"]["CloseBatchActive"] = false;
            // Applied before the location is added, so the controller sees the change on its first
            // fetch.
            change?.Invoke(_location);
            ((JArray)server.Data["Locations"]).Add(_location);
        }

        /// <summary>
        /// Points a new install at the location (the configuration file), starts DeviceManager.exe and waits for it on the hub.
        /// </summary>
        void Start(CloudServer server, string cloudUrl, string tslUrl = "http://localhost:8811")
        {
            File.WriteAllText(ConfigFile, new JObject { ["LocationId"] = LocationId, ["IsTestMode"] = true, ["CloudEnvironment"] = "Custom", ["CustomCloudEndpoint"] = cloudUrl + "/", ["CustomTSLEndpoint"] = tslUrl + "/" }.ToString());
            // Taken before launch, so the wait below accepts only a new connection made by this
            // controller, not an earlier one with the same id.
            var before = server.Connections.Keys.ToArray();
            var start = new ProcessStartInfo("mono", $"\"{Program}\"")
            {
                WorkingDirectory = _workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Lets Mono map paths case-insensitively and with either slash.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _controller = Process.Start(start);
            // The handlers are attached before BeginOutputReadLine, so no early line is lost.
            _controller.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _controller.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _controller.BeginOutputReadLine();
            _controller.BeginErrorReadLine();
            // On a timeout the assertion shows the controller's output so far.
            Assert.True(Until(() => server.Connections.Any(c => c.Value.Equals(_controllerId, StringComparison.OrdinalIgnoreCase) && !before.Contains(c.Key))), Output);
        }

        void Start(Action<JObject> change = null)
        {
            AddLocation(_cloud.Server, _cloud.CloudUrl, change);
            Start(_cloud.Server, _cloud.CloudUrl);
        }

        /// <summary>
        /// Safe to call twice: a test's own Stop sets the field to null, so the Stop in Dispose
        /// does nothing.
        /// </summary>
        void Stop()
        {
            if (_controller == null) return;
            // Kill, then WaitForExit, so the process has really ended before a restart or before
            // the cleanup deletes its working folder.
            if (!_controller.HasExited) _controller.Kill();
            _controller.WaitForExit();
            _controller = null;
        }

        void Send(JObject request)
        {
            // The POS connection is made once, on the first request, and reused; Dispose closes
            // it.
            if (_pos == null)
            {
                _pos = new HubConnection(_cloud.CloudUrl);
                _posHub = _pos.CreateHubProxy("DeviceHub");
                // Every "send" message from the hub is parsed and queued, in the order it arrives.
                _posHub.On<string, string>("send", (from, msg) => _replies.Add(JObject.Parse(msg)));
                _pos.Start().Wait();
            }

            // The controller id is the target the hub routes the request to.
            _posHub.Invoke("Send", _controllerId, request.ToString()).Wait();
        }

        JObject Reply(int seconds = 30)
        {
            // A missing reply fails the test with the controller's output attached.
            Assert.True(_replies.TryTake(out var reply, seconds * 1000), "No reply. " + Output);
            return reply;
        }

        JObject Ask(JObject request)
        {
            Send(request);
            return Reply();
        }

        static JObject Tx(string type, decimal amount, string device, object more = null)
        {
            var data = JObject.FromObject(new { TransactionType = type, Amount = amount, DeviceName = device });
            // Merge puts the extra fields on top of the data, for example UniqueTransRef for a
            // void or FormFields for a form.
            if (more != null) data.Merge(JObject.FromObject(more));
            return new JObject { ["Action"] = "Transaction", ["TestMode"] = true, ["Data"] = data };
        }

        static JObject Command(string action, string device) => JObject.FromObject(new { Action = action, TestMode = true, Data = new { DeviceName = device } });

        /// <summary>Success, ResultStatus and ResultMessage of a reply.</summary>
        static string Says(JObject reply) => $"{reply["Success"]} {reply["ResultFields"]?["ResultStatus"]} {reply["ResultFields"]?["ResultMessage"]}";

        [Fact]
        public void Start_ConnectsFromTheSavedConfiguration_SavesTheClouds_LogsAndSendsAHeartbeatAfterOneConnectionTest()
        {
            string signalRLog = Path.Combine(LogFolder, "SignalR.log");
            // One character over two million, so the controller's logging rolls this file over to
            // SignalR.log.1 when it starts.
            File.WriteAllText(signalRLog, new string('x', 2000001));
            Start();

            // Heartbeats are copied with ToArray before they are searched, because the server adds
            // to them while the test reads.
            Assert.True(Until(() => _cloud.Server.Heartbeats.ToArray().Any(h => h.Contains($"FrontCounter {LocationId} ") && h.Contains(" Startup "))), Output);
            // Waits one more second, so that a second connection test would have shown up in the
            // output before the count.
            Thread.Sleep(1000);
            Assert.Equal(1, Output.Split('\n').Count(l => l.Contains("Controller Connection Test echoed from FrontCounter")));
            // The controller saves the configuration it got from the cloud, including the cloned
            // location's Id and ControllerName.
            Assert.Contains($"\"Id\":\"{_controllerId}\"", File.ReadAllText(ConfigFile));
            Assert.Contains("\"ControllerName\":\"FrontCounter\"", File.ReadAllText(ConfigFile));
            Assert.Contains($"Location Id Updated - LocationId : {LocationId}", File.ReadAllText(Path.Combine(LogFolder, "CloudHardware.log")));
            Assert.True(new FileInfo(signalRLog + ".1").Length > 2000000);
            Assert.Contains("Connected as UserName : ", Output);
            // The new SignalR.log, started after the rollover, must record the connection.
            Assert.True(Until(() => File.ReadAllText(signalRLog).Contains("Connected")), "The SignalR log has no trace of the connection.");
            File.Delete(signalRLog + ".1");
        }

        [Fact]
        public void Reconnects_AfterTheHubGoesAway()
        {
            int port = FreePort(), tslPort = FreePort();
            // The server's port and TSL port are chosen here, so that a second server can take
            // over the same URL.
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), url = $"http://localhost:{port}";
            var first = new CloudServer().Start(port, tslPort, data);
            AddLocation(first, url);
            Start(first, url, $"http://localhost:{tslPort}");
            // Disposing the first server takes the hub away while the controller is still running.
            first.Dispose();

            using (var second = new CloudServer().Start(port, tslPort, data))
            {
                // A new server starts from data.json again, so the location has to be added to it
                // before the controller can fetch its configuration.
                AddLocation(second, url);
                // Reconnecting can take a while, so the wait is 60 seconds.
                Assert.True(Until(() => second.Connections.Values.Contains(_controllerId), 60), Output);
            }
        }

        [Fact]
        public void Transaction_OnTheEmulatorTheS80TheIct250AndTheMp200_ReachesThePosAndTheTransactionLog()
        {
            Start();
            var engine = new UsaEpay.UsaEpayServer(54771, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")); // DeviceManager.exe.config's UsaEpayBaseUrl
            engine.Start();
            try
            {
                foreach (var device in new[] { "Emulator", "S80", "ICT250", "MP200" })
                {
                    var reply = Ask(Tx("CreditSale", 12.50m, device));
                    Assert.Equal("True True 12.5", $"{reply["Success"]} {reply["ResultFields"]["ResultStatus"]} {(decimal)reply["ResultFields"]["AmountProcessed"]}");
                    var id = (string)reply["ResultFields"]["UniqueTransID"];
                    // The server has to hold a result under the reply's UniqueTransID that names
                    // the device that ran it.
                    lock (_cloud.Server.Results) Assert.Contains(_cloud.Server.Results, r => (string)r["Id"] == id && (string)r["Result"]["DeviceName"] == device);
                }
            }
            finally
            {
                engine.Stop();
            }
        }

        [Fact]
        public void Transaction_AnswersAMissingAmountAnUnknownOrUnreachableDevice_AndLooksUpAUniqueTransRefFirst()
        {
            Start();
            // An amount of 0 on a CreditSale is refused before any device is contacted.
            Assert.Equal("False False Invalid Amount.", Says(Ask(Tx("CreditSale", 0, "S80"))));
            // The Unknown type has no driver, so the reply carries an ErrorMessage rather than
            // result fields.
            Assert.Equal("Invalid device.", (string)Ask(Tx("CreditSale", 5, "Unknown"))["ErrorMessage"]);
            Assert.Equal("False False Device connectivity error.", Says(Ask(Tx("CreditSale", 5, "Offline"))));

            // The void names the cloud's id of the sale; the terminal knows the sale by its own reference.
            var sale = (string)Ask(Tx("CreditSale", 12.50m, "S80"))["ResultFields"]["UniqueTransID"];
            Assert.Equal("True True APPROVED", Says(Ask(Tx("Void", 0, "S80", new { UniqueTransRef = sale }))));
            // An id that was never sold reaches the terminal and comes back not found.
            Assert.Equal("False False ORIGINAL NOT FOUND", Says(Ask(Tx("Void", 0, "S80", new { UniqueTransRef = "0000000000" }))));
        }

        [Fact]
        public void Transaction_RepeatedWithThePosIds_IsTheTerminalsDuplicate_AndSucceeds()
        {
            Start();
            var request = Tx("CreditSale", 4, "S80");
            // The same TransactionId and UniqueTransId go with both sends, so the second send is
            // the same transaction repeated.
            request["TransactionId"] = Guid.NewGuid();
            request["UniqueTransId"] = "POS" + _tag;
            Assert.Equal("True True APPROVED", Says(Ask(request)));
            Assert.Equal("True True APPROVED", Says(Ask(request)));
            lock (_cloud.Server.Results)
                Assert.Equal(new[] { false, true }, _cloud.Server.Results.Where(r => (string)r["Id"] == "POS" + _tag).Select(r => (bool)r["Result"]["DuplicateTransaction"]));
        }

        [Fact]
        public void RequestSignature_OnTheEmulatorTheMt30sAndTheS80_SendsTheSignature()
        {
            Start();
            foreach (var device in new[] { "Emulator", "MT30S", "S80" })
            {
                var reply = Ask(Tx("RequestSignature", 0, device));
                Assert.True((bool)reply["Success"], device);
                // Each device's signature has to begin with the prefix that the library defines.
                Assert.StartsWith(HardwareLibrary.Utilities.MT30PRESIG, (string)reply["ResultFields"]["Signature"]);
            }
        }

        [Fact]
        public void Transactions_OnTwoDevicesAtOnce_EachReportsItsOwnFields()
        {
            Start();
            // Sent without waiting, because the ICT250 sale stays open until it is cancelled.
            Send(Tx("CreditSale", 5.09m, "ICT250"));
            Assert.True(Until(() => Output.Contains("Amount Total: 5.09")), Output);
            Thread.Sleep(1000); // the terminal waits for the card
            // Ask takes the return's own reply, so the next reply in the queue is the cancelled
            // sale's.
            Ask(Tx("CreditReturn", 3, "Emulator"));
            Send(Command("CancelTransaction", "ICT250"));
            // The cancelled sale's reply has to carry CreditSale, not the type of the return that
            // ran during the sale.
            Assert.Equal("CreditSale", (string)Reply()["ResultFields"]["TransactionType"]);
        }

        [Fact]
        public void DeviceRequests_ShowFormDisplayTextEchoSetTimeRebootAndPing_AndAFailedResultWhenTheyThrow()
        {
            Start();
            var form = new { Title = "Tip?", Message = "Add a tip", Button1Text = "No", Button2Text = "10%", Button3Text = "15%" };
            // AmountRequired does not except ShowForm: a form goes with an amount.
            Assert.Equal(3, (int)Ask(Tx("ShowForm", 1, "S80", new { FormFields = form }))["FormFields"]["Result"]);
            Assert.Equal("True True ", Says(Ask(Tx("DisplayText", 0, "S80", new { DisplayText = "Welcome" }))));
            Assert.Equal("False False The emulator cannot display text.", Says(Ask(Tx("DisplayText", 0, "Emulator", new { DisplayText = "Welcome" }))));
            // Echo has no data and no TestMode; the reply's Message names the controller.
            Assert.StartsWith("Hi echoed from FrontCounter at ", (string)Ask(JObject.FromObject(new { Action = "Echo", Message = "Hi" }))["Message"]);
            Assert.Equal("True True Successful Set Time.", Says(Ask(Command("SetTime", "S80"))));
            Assert.Equal("True True Successful device reboot.", Says(Ask(Command("Reboot", "S80"))));
            Assert.Equal("True True Successful device ping.", Says(Ask(Command("Ping", "ICT250"))));
            Assert.Equal("False False Unsuccessful device ping.", Says(Ask(Command("Ping", "Offline"))));
            // On the Unknown device a command gets "Could not load device." in ErrorMessage, where
            // a Transaction gets "Invalid device.".
            Assert.Equal("Could not load device.", (string)Ask(Command("Reboot", "Unknown"))["ErrorMessage"]);

            // Renaming the shared JObject changes the server's data directly, so later
            // configuration lookups by the old id find nothing.
            _location["LocationId"] = "LOC-GONE-" + _tag; // the cloud no longer has the controller's configuration
            foreach (var type in new[] { "DisplayText", "ShowForm" })
            {
                var reply = Ask(Tx(type, 1, "S80"));
                // The failure comes back as a reply with Action Result whose message starts with
                // the exception type.
                Assert.StartsWith("Result False False System.NullReferenceException", $"{reply["Action"]} {Says(reply)}");
            }
        }

        [Theory]
        [InlineData("CancelTransaction")]
        [InlineData("AbortTransaction")]
        public void CancelOrAbort_DuringAnS80Transaction_StopsIt(string action)
        {
            Start();
            Send(Tx("CreditSale", 7.99m, "S80"));
            // The sale has reached the terminal once its amount shows in the output.
            Assert.True(Until(() => Output.Contains("Amount Total: 7.99")), Output);
            Thread.Sleep(1000); // the terminal holds the sale
            Send(Command(action, "S80"));
            // Either action ends the running sale with the same cancelled result.
            Assert.Equal("False False Transaction cancelled.", Says(Reply()));
        }

        [Fact]
        public void Start_RecoversTheLastTransaction_WhenTheConfigurationEnablesIt()
        {
            Start();
            var sale = (string)Ask(Tx("CreditSale", 12.50m, "S80"))["ResultFields"]["UniqueTransID"];
            // The controller is stopped before the file is written, so the file is there when it
            // starts again.
            Stop();
            // What the S80 writes before a transaction (the sale's ECR reference is its unique transaction id).
            string file = Path.Combine(_workDir, ZalraVex.Mt30S.Resource.LastTransactionFilePath);
            // The POS connection id comes first, so the recovered result is sent to this POS.
            File.WriteAllText(file, $"{_pos.ConnectionId},S80,CreditSale,{sale},{sale},{Guid.NewGuid()},");
            Start(_cloud.Server, _cloud.CloudUrl);

            var recovered = Reply();
            Assert.Equal("True True APPROVED 12.5", $"{Says(recovered)} {(decimal)recovered["ResultFields"]["AmountProcessed"]}");
            Assert.True((bool)recovered["ResultFields"]["RecoveredTransaction"]);
            // Two results under the sale's id: the original one and the recovered one.
            lock (_cloud.Server.Results) Assert.Equal(2, _cloud.Server.Results.Count(r => (string)r["Id"] == sale));
            // The controller deletes the file once the recovery is done.
            Assert.True(Until(() => !File.Exists(file)));
        }

        static void MakeS80Default(JObject location, bool active, int fromHours, int toHours)
        {
            // Makes S80 the only default device, which the automatic close batch uses.
            foreach (var device in location["Configuration"]["Devices"]) device["IsDefault"] = (string)device["DeviceName"] == "S80";
            // The window is set in UTC hours relative to now; for -1 and 1 it spans the current
            // time, and the retry interval is 1.
            location["CloseBatchSettings"] = JObject.FromObject(new { CloseBatchActive = active, BatchStartTime = DateTime.UtcNow.AddHours(fromHours), BatchEndTime = DateTime.UtcNow.AddHours(toHours), BatchRetryInterval = 1 });
        }

        [Fact]
        public void AutoCloseBatch_InsideTheCloudsWindow_PostsTheCloseBatchResults()
        {
            Start(l => MakeS80Default(l, true, -1, 1));
            // Waits for a batch under this test's location key, because other tests may post
            // batches to the same server.
            Assert.True(Until(() => { lock (_cloud.Server.ClosedBatches) return _cloud.Server.ClosedBatches.Any(b => (int)b["LocationKey"] == _locationKey); }), Output);
            lock (_cloud.Server.ClosedBatches) Assert.Equal("S80", (string)_cloud.Server.ClosedBatches.Last(b => (int)b["LocationKey"] == _locationKey)["DeviceName"]);
        }

        [Theory]
        [InlineData(true, 1, -1)] // a window that runs past midnight, around the rest of the day
        [InlineData(false, -1, 1)]
        public void AutoCloseBatch_DoesNotRunOutsideAnActiveWindow(bool active, int fromHours, int toHours)
        {
            AddLocation(_cloud.Server, _cloud.CloudUrl, l => MakeS80Default(l, active, fromHours, toHours));
            ServiceLayer.CloudEnvironment = ServiceLayer.Environments.Custom;
            ServiceLayer.CustomCloudEnvironment = _cloud.CloudUrl;
            var ei = new EasyIntegrator { DocParams = StaticMethods.BuildParamsDocument(null) };
            ei.TransFields = new TransFields(ei);
            ei.ResultsFields = new ResultsFields(ei);
            ei.CommunicationFields = new CommunicationFields(ei);
            // Local times, in the same form as the one GetAutoCloseBatchSettings returns. With 1
            // and -1 the start falls after the end, and the current time is outside that window.
            var settings = new AutoCloseBatchSettings { CloseBatchActive = active, BatchStartTime = DateTime.Now.AddHours(fromHours), BatchEndTime = DateTime.Now.AddHours(toHours), BatchRetryInterval = 1 };
            PaxResponse response = Heard<PaxResponse>(() =>
            {
                // The service runs for two seconds and is disposed; any PaxResponse heard in that
                // time means a close batch was run.
                using (new AutoCloseBatchService(settings, LocationId, ei, ServiceLayer.Environments.Custom))
                    Thread.Sleep(2000);
            });

            Assert.Null(response);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("{\"IsTestMode\":true}", null)]
        [InlineData("{\"LocationId\":\"LOC-9\",\"IsTestMode\":true,\"CloudEnvironment\":10,\"CustomCloudEndpoint\":\"http://localhost:1/\",\"CustomTSLEndpoint\":\"http://localhost:2/\"}",
            "LocationId : LOC-9, TestMode : True, NewLid: False, CloudEnvironment : Custom, CustomCloudEndpoint : http://localhost:1/, CustomTSLEndpoint : http://localhost:2/, CustomVTSEndpoint : ")]
        public void TryGetLocationId_AnnouncesTheSavedLocation_OnlyWhenTheFileNamesOne(string saved, string announced)
        {
            // Three cases: no file, a file without LocationId, and a full file, in which the
            // numeric CloudEnvironment is announced as Custom.
            if (saved == null) File.Delete(ConfigFile);
            else File.WriteAllText(ConfigFile, saved);
            // Null means TryGetLocationId raised no LocationIdUpdated.
            Assert.Equal(announced, Heard<LocationIdUpdated>(ConfigurationManager.Manager.TryGetLocationId)?.ToString());
        }

        [Theory]
        [InlineData("S80", typeof(ZalraVex.S80.S80))]
        [InlineData("MT30S", typeof(ZalraVex.Mt30S.Mt30S))]
        [InlineData("ICT250", typeof(ZalraVex.Ict250.Ict250))]
        [InlineData("MP200", typeof(ZalraVex.Mp200.Mp200))]
        [InlineData("Emulator", typeof(Emulator))]
        [InlineData("Unknown", null)]
        public void DeviceFinder_TakesTheDriverOfTheDeviceType(string type, Type driver)
        {
            // The address and port are never used: the test only checks which driver type is
            // chosen, and that an unknown type gets none.
            var device = new Device { DeviceType = type, DeviceName = "D", IpAddress = "127.0.0.1", TcpPort = "1" };
            Assert.Equal(driver, DeviceFinder.GetDevice(device, "pos", new EasyIntegrator())?.GetType());
            // A null device gives null instead of an exception.
            Assert.Null(DeviceFinder.GetDevice(null, "pos", new EasyIntegrator()));
        }
    }
}
