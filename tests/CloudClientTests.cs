/*
 * Exercises the cloud-facing clients (ServiceLayer, ServiceClient, TSLClass and VtsClient) against
 * one CloudServer that every class in the "Cloud" collection shares. CloudFixture starts that
 * server once. Each test's constructor points ServiceLayer's static environment at it, and Dispose
 * clears those statics and turns RefuseTransactions off, so the next test starts from the same
 * state. Results that the server takes are read under a lock on its Results list, because the
 * clients post them from other threads. The resend tests first make sending fail, either through
 * an unused port or through refused transactions. They then wait for the stored file to go away
 * and for the result to reach the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Cloud;
using HardwareLibrary;
using Implementations;
using Messaging.Messages;
using ZalraVex.Interface;
using Xunit;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// The cloud stand-in, hosted once: the cloud API on a free port, the TSL and VTS on 8811 (the `local` endpoint of TSLClass and VtsClient).
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public readonly CloudServer Server;
        public readonly string CloudUrl;

        public CloudFixture()
        {
            // Only the cloud API gets a free port per run; the TSL/VTS port stays fixed because
            // the clients' local endpoint names 8811.
            var port = FreePort();
            CloudUrl = $"http://localhost:{port}";
            // The server's data is read from data.json in the test output folder, so every test
            // sees the same locations and devices.
            Server = new CloudServer().Start(port, 8811, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
        }

        /// <summary>
        /// Runs once, after the last test of the collection, and stops the shared server.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Every class marked [Collection("Cloud")] gets the same CloudFixture instance, and xUnit does
    /// not run tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture> { }

    /// <summary>
    /// ServiceLayer's environment and endpoints are static and the saved results are shared files: one collection.
    /// </summary>
    [Collection("Cloud")]
    public class CloudClientTests : IDisposable
    {
        readonly CloudServer _server;
        readonly string _cloudUrl;

        /// <summary>
        /// xUnit builds a new instance for each test, so PointAt runs before every test, even after
        /// a test that pointed elsewhere.
        /// </summary>
        public CloudClientTests(CloudFixture fixture)
        {
            _server = fixture.Server;
            _cloudUrl = fixture.CloudUrl;
            PointAt(_cloudUrl);
        }

        public void Dispose()
        {
            // Reset here as well as inside the tests, because an assertion that fails while
            // transactions are refused would otherwise leave the shared server refusing them.
            _server.RefuseTransactions = false;
            ServiceLayer.CloudEnvironment = null;
            ServiceLayer.CustomCloudEnvironment = ServiceLayer.CustomTSLEnvironment = null;
        }

        static void PointAt(string cloudUrl)
        {
            // With the Custom environment, ServiceLayer uses the two custom URLs: the cloud API at
            // cloudUrl and the TSL on the fixed 8811 port.
            ServiceLayer.CloudEnvironment = ServiceLayer.Environments.Custom;
            ServiceLayer.CustomCloudEnvironment = cloudUrl;
            ServiceLayer.CustomTSLEnvironment = "http://localhost:8811";
        }

        /// <summary>
        /// Twelve hex characters of a new Guid tag a test's references, so matches in the shared
        /// Results list find only that test's results.
        /// </summary>
        static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 12);

        bool Holds(string text)
        {
            // Matches a substring of each stored result's serialized text, under the same lock the
            // server uses while it appends.
            lock (_server.Results) return _server.Results.Any(r => r.ToString().Contains(text));
        }

        static EasyIntegrator NewEi(string tag)
        {
            // BuildParamsDocument(null) gives the parameters document that TSLClass normally
            // finds; one test clears it to cover the constructor throwing part way.
            var ei = new EasyIntegrator { DocParams = StaticMethods.BuildParamsDocument(null) };
            // The tag goes into both TransactionReference ("REF-tag") and UniqueTransID
            // ("PROC-tag"), so a result can be found by either.
            ei.TransFields = new TransFields(ei) { TransType = "CreditSale", TransactionReference = "REF-" + tag, Cashier = "Ann" };
            ei.ResultsFields = new ResultsFields(ei) { ResultStatus = true, ResultMessage = "APPROVED", TransactionType = "CreditSale", UniqueTransID = "PROC-" + tag, AmountProcessed = 12.5m, AccountExpiryDate = "1230" };
            ei.ConfigFields = new ConfigFields(ei) { LocationId = "LOC-1001" };
            // The local endpoint is the one the fixture serves on 8811.
            ei.CommunicationFields = new CommunicationFields(ei) { ReportingEndpoint = eReportingEndpoint.local };
            return ei;
        }

        /// <summary>
        /// Returns the id that LogToTsl reports for the logged result, which the tests compare with
        /// the server's Id. Passing a layer lets the retry test keep one ServiceLayer across two
        /// calls.
        /// </summary>
        static string LogResult(EasyIntegrator ei, ServiceLayer layer = null) =>
            (layer ?? new ServiceLayer()).LogToTsl((ResultsFields)ei.ResultsFields, Guid.NewGuid(), "SN-1", "Emulator", Guid.NewGuid(), null, ei.TransFields, DateTime.UtcNow, null, "CID-1", false);

        /// <summary>
        /// The file name starts with the local date in yyyy-M-dd form, so the month has no leading
        /// zero; the file must be looked for on the same day it is written.
        /// </summary>
        static string MissingFile(string folder) => Path.Combine(folder, $"{DateTime.Now:yyyy-M-dd}MissingTransactionResult.txt");

        [Fact]
        public void ServiceLayer_GetsTheLocationsConfiguration_NullForAnUnknownOne()
        {
            var configuration = new ServiceLayer().GetConfiguration("LOC-1001");
            // The expected devices and their order come from LOC-1001 in data.json.
            Assert.Equal(new[] { "Emulator", "S80", "MT30S", "ICT250", "MP200" }, configuration.Devices.Select(d => d.DeviceType));
            Assert.Equal(new object[] { 1001, "FrontCounter", "Emulator" }, new object[] { configuration.LocationKey, configuration.ControllerName, configuration.DefaultDevice.DeviceName });
            Assert.Null(new ServiceLayer().GetConfiguration("LOC-404"));
        }

        [Theory]
        [InlineData(7, "TESTSOURCEKEY0001")]
        [InlineData(8, null)]
        public void ServiceLayer_GetsTheDevicesUsaEpayCredentials(int sourceKeyId, string sourceKey)
        {
            // The same device Guid with source key id 7 has a key; with id 8 it has none, so
            // SourceKey is null rather than the call failing.
            Assert.Equal(sourceKey, new ServiceLayer().GetUsaEpayCredentials(new Guid("a1000000-0000-4000-8000-000000000005"), sourceKeyId).SourceKey);
        }

        [Fact]
        public void ServiceLayer_LogToTslReturnsTheCloudsId_AndTheResultIsFoundByIdAndByReference()
        {
            var tag = Tag();
            var id = LogResult(NewEi(tag));
            // The id that LogResult returned has to be the Id the server stored for the result
            // carrying this test's processor id.
            lock (_server.Results) Assert.Contains(_server.Results, r => (string)r["Id"] == id && r.ToString().Contains("PROC-" + tag));
            // GetUniqueTransRef asks the TSL (CloudEnvironment Custom), GetTransaction the cloud.
            var byId = new ServiceLayer().GetUniqueTransRef(id);
            var byReference = new ServiceLayer().GetTransaction("REF-" + tag);
            // The lookup by id also returns the expiry date ("1230") that NewEi put in the results
            // fields.
            Assert.Equal(new[] { "PROC-" + tag, "1230", "PROC-" + tag }, new[] { byId.UniqueTransId, byId.AccountExpiryDate, byReference.UniqueTransId });
            // An unknown reference gives null, not an exception.
            Assert.Null(new ServiceLayer().GetTransaction("REF-none"));
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void ServiceLayer_LogToTslStoresAResultItCannotSend_LaterCallsResendItOnceAndRemoveIt_AnUnreadableFileIsKept(string culture)
        {
            var tag = Tag();
            var file = MissingFile(Logging.Logger.GetLogPath());
            var unreadable = Path.Combine(Logging.Logger.GetLogPath(), tag + "MissingTransactionResult.txt");
            // Nothing listens on a fresh free port, so the next LogResult cannot send and stores
            // the result in the day's missing-result file.
            PointAt($"http://localhost:{FreePort()}");
            string localId = null;
            // Run under both en-US and de-DE, so that a culture's number and date formats do not
            // break the stored line that is read back later.
            InCulture(culture, () => localId = LogResult(NewEi(tag)));
            Assert.Contains(localId, File.ReadAllText(file));
            // A file in the log folder whose name does not follow the dated pattern, holding text
            // that is not a stored result; it has to survive the resend.
            File.WriteAllText(unreadable, "short");
            PointAt(_cloudUrl);
            // Four concurrent calls to the reachable cloud each trigger the resend, which tests
            // that the stored result is sent only once.
            Parallel.For(0, 4, i => LogResult(NewEi(Tag())));
            Assert.True(Until(() => !File.Exists(file) && Holds(localId), 10));
            // Waits one more second, so that a second resend by another of the parallel calls
            // would have reached the server before the count.
            Thread.Sleep(1000);
            lock (_server.Results) Assert.Single(_server.Results, r => r.ToString().Contains(localId));
            Assert.True(File.Exists(unreadable));
            File.Delete(unreadable);
        }

        [Fact]
        public void ServiceLayer_RetriesARefusedResult_AndAFailureAfterASuccessWaitsAFreshDelay()
        {
            var layer = new ServiceLayer();
            var failures = 0;
            // Set before the first call so that its first attempt is refused.
            _server.RefuseTransactions = true;
            // The first call is refused twice and taken on its third try; the second is refused once, then taken.
            var last = Heard<LogMessage>(() => { LogResult(NewEi(Tag()), layer); _server.RefuseTransactions = true; LogResult(NewEi(Tag()), layer); }, m =>
            {
                if (!m.Text.StartsWith("Failed to send transaction results. Resending")) return false;
                // Returning true records the message, so last holds the final "Resending" message
                // that was heard.
                _server.RefuseTransactions = ++failures < 2;
                return true;
            });
            Assert.Equal(3, failures);
            // The third failure is the first one of the second call, so its attempt number
            // restarts at 1 with a delay of 1 or 2 seconds.
            Assert.Matches("Resending in [12] seconds. Attempt number 1$", last.Text);
        }

        [Fact]
        public void ServiceClient_PostReleasesAnAnswerItDoesNotRead()
        {
            // A bare HttpListener stands in for the server, so the test sees only how
            // ServiceClient handles a response body that it does not read.
            var port = FreePort();
            using (var listener = new HttpListener { Prefixes = { $"http://localhost:{port}/" } })
            {
                listener.Start();
                // Answers every request with 201 and a two-byte body. The loop ends only when
                // GetContext fails after the listener is disposed.
                Task.Run(() => { while (true) { var context = listener.GetContext(); context.Response.StatusCode = 201; context.Response.Close(new byte[] { 123, 125 }, false); } });
                // Four posts to the same host; if a post held on to its unread response, later
                // posts could wait for a connection. The 10-second wait turns such a stall into a
                // failure.
                var posts = Task.Run(() => { for (var i = 0; i < 4; i++) new ServiceClient { BaseUrl = $"http://localhost:{port}" }.Post<HttpResult>(new { }, "Result"); });
                Assert.True(posts.Wait(10000));
            }
        }

        [Fact]
        public void ServiceLayer_InitiatesARemoteTransaction_AnUnknownLocationThrows()
        {
            var trans = new Transaction { TransactionType = "CreditSale", Amount = 12.5m, TransactionRef = "INV-1" };
            var response = new ServiceLayer().InitiateRemoteTransaction(trans, "LOC-1001", "Emulator");
            Assert.True(response.Success);
            Assert.NotEqual(Guid.Empty, response.Result.TransactionId);
            // The server hands out a 10-character UniqueTransId for a remote transaction.
            Assert.Equal(10, response.Result.UniqueTransId.Length);
            // For an unknown location the call lets the WebException through instead of returning
            // a failed response.
            Assert.Throws<WebException>(() => new ServiceLayer().InitiateRemoteTransaction(trans, "LOC-404", "Emulator"));
        }

        [Fact]
        public void ServiceLayer_PostsCloseBatchResults_NullForAnUnknownLocation()
        {
            var tag = Tag();
            Assert.True(new ServiceLayer().PostCloseBatchResults("S80", 1001, new CloseBatchFields { CreditCount = 3, CreditSettled = 30.5m }, tag).Success);
            // The server's record has to carry the remote transaction id and the counts that were
            // posted.
            lock (_server.ClosedBatches) Assert.Contains(_server.ClosedBatches, b => (string)b["RemoteTransactionId"] == tag && (int)b["CreditCount"] == 3 && (decimal)b["CreditSettled"] == 30.5m);
            // Location key 9999 is unknown, so the call returns null even with null batch fields.
            Assert.Null(new ServiceLayer().PostCloseBatchResults("S80", 9999, null, tag));
        }

        [Fact]
        public void ServiceLayer_GetsAutoCloseBatchSettingsInLocalTime_NullForAnUnknownLocation()
        {
            var settings = new ServiceLayer().GetAutoCloseBatchSettings(1001);
            // The offset is the current one; the server's 02:00 and 04:00 times come back moved by
            // it into local time, on 2000-01-01.
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            Assert.Equal(new object[] { true, new DateTime(2000, 1, 1, 2, 0, 0) + offset, new DateTime(2000, 1, 1, 4, 0, 0) + offset, 15 },
                new object[] { settings.CloseBatchActive, settings.BatchStartTime, settings.BatchEndTime, settings.BatchRetryInterval });
            Assert.Null(new ServiceLayer().GetAutoCloseBatchSettings(9999));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // with no parameters document the constructor throws part way
        public void TslClass_BeginsWithTheServersIds_SendsTheResult_AndFindsItByItsId(bool noParams)
        {
            var tag = Tag();
            var ei = NewEi(tag);
            if (noParams) ei.DocParams = null;
            // With noParams the constructor throws part way; the rest of the test checks that
            // BeginTransaction and sending still work.
            var tsl = new TSLClass(ei);
            tsl.BeginTransaction();
            // BeginTransaction fills ExternalTransactionId from another thread, so the test polls
            // for up to 10 seconds.
            Assert.True(Until(() => tsl.ExternalTransactionId != null, 10));
            // The server's begin record must hold both ids that the TSLClass now reports.
            lock (_server.Begun) Assert.Contains(_server.Begun, b => (string)b["ExternalTransactionId"] == tsl.ExternalTransactionId && (Guid)b["TransactionId"] == tsl.TransactionId);
            tsl.SendData();
            Assert.True(Until(() => Holds("PROC-" + tag), 10));
            var token = tsl.GetTransactionToken(ei, tsl.ExternalTransactionId);
            var details = tsl.GetTransaction(tsl.ExternalTransactionId);
            Assert.Equal(new[] { "PROC-" + tag, "1230", "PROC-" + tag }, new[] { token.UniqueTransRef, token.AccountExpiryDate, details.UniqueTransId });
            Assert.Equal(tsl.TransactionId, details.TransactionID);
            Assert.Null(tsl.GetTransactionToken(ei, "none"));
            Assert.Null(tsl.GetTransaction("none"));
            // Releases the subscriptions made by the TSLClass, so they do not carry over into
            // later tests.
            tsl.UnRegisterSubscriptions();
        }

        [Theory]
        [InlineData(false, "en-US")]
        [InlineData(true, "en-US")]
        [InlineData(true, "de-DE")] // the saved line's time prefix is still 14 characters
        public void TslClass_RefusedBeginsWithLocalIds_ARefusedResultIsStoredAndResentAfterTheNextSend(bool recovered, string culture)
        {
            var tag = Tag();
            var ei = NewEi(tag);
            var tsl = new TSLClass(ei);
            // TSLClass stores unsent results in Log/EIServer, a sibling of the folder that
            // Log.GetLogPath returns.
            var file = MissingFile(Path.Combine(new DirectoryInfo(Log.GetLogPath()).Parent.FullName, "Log", "EIServer"));
            // Refusing transactions makes the begin fail, so BeginTransaction falls back to an id
            // of its own, which the server never recorded.
            _server.RefuseTransactions = true;
            tsl.BeginTransaction();
            Assert.True(Until(() => tsl.ExternalTransactionId != null, 10));
            lock (_server.Begun) Assert.DoesNotContain(_server.Begun, b => (string)b["ExternalTransactionId"] == tsl.ExternalTransactionId);
            InCulture(culture, () =>
            {
                if (recovered) tsl.SendRecoveredTransaction();
                else tsl.SendData();
            });
            Assert.True(Until(() => File.Exists(file) && File.ReadAllText(file).Contains("PROC-" + tag), 10));
            Assert.False(Holds("PROC-" + tag));
            _server.RefuseTransactions = false;
            // A new processor id makes the next send a distinct result, so the server must end up
            // holding both the resent one and the new one.
            ei.ResultsFields.UniqueTransID = "NEXT-" + tag;
            tsl.SendData();
            // The stored result is resent during the next SendData, and the file is gone once the
            // server has taken it.
            Assert.True(Until(() => Holds("PROC-" + tag) && Holds("NEXT-" + tag) && !File.Exists(file), 10));
            tsl.UnRegisterSubscriptions();
        }

        [Fact]
        public void TslClass_AResultThatCannotReachTheTslIsStoredAndResentLater()
        {
            var tag = Tag();
            var ei = NewEi(tag);
            var file = MissingFile(Path.Combine(new DirectoryInfo(Log.GetLogPath()).Parent.FullName, "Log", "EIServer"));
            ei.CommunicationFields.ReportingEndpoint = eReportingEndpoint.dev;
            new TSLClass(ei).SendData();
            Assert.True(Until(() => File.Exists(file) && File.ReadAllText(file).Contains("PROC-" + tag), 10));
            ei.CommunicationFields.ReportingEndpoint = eReportingEndpoint.local;
            // Switching back to local makes this send succeed and carry the stored result along
            // with it.
            new TSLClass(ei).SendData();
            Assert.True(Until(() => Holds("PROC-" + tag) && !File.Exists(file), 10));
        }

        [Theory]
        [InlineData(null, "LOC-1001", "Please specify report name.")]
        [InlineData("Daily", "", null)]
        public void TslClass_GetReportNeedsAReportNameAndALocation(string reportName, string locationId, string message)
        {
            var ei = NewEi(Tag());
            ei.TransFields.ReportName = reportName;
            ei.ConfigFields.LocationId = locationId;
            // Cleared first, so the assertion shows the message that GetReport itself set. A null
            // expected message means GetReport fails without setting one.
            ei.ResultsFields.ResultMessage = null;
            Assert.False(new TSLClass(ei).GetReport());
            Assert.Equal(message, ei.ResultsFields.ResultMessage);
        }

        [Theory]
        [InlineData("LOC-1001", "Main Street Store")]
        [InlineData("LOC-404", null)]
        public void VtsClient_GetsTheLocationTheServerHolds_NullForAnUnknownId(string locationId, string name)
        {
            // VtsClient is disposable, so each lookup uses its own client and releases it.
            using (var vts = new VtsClient(NewEi(Tag())))
            {
                Assert.Equal(name, vts.GetLocation(locationId)?.Name);
            }
        }
    }
}
