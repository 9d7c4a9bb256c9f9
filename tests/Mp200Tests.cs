/*
 * Tests run the Mp200 driver. It takes its credentials from the cloud service at the URL the
 * shared "Cloud" collection fixture supplies, and sends its requests to a UsaEpayServer hosted on
 * a free port. xUnit builds a new instance for each test. The constructor points ServiceLayer at
 * the fixture and points the appSettings engine URL at the new server. Dispose stops the server
 * and clears both ServiceLayer settings. Outcomes are read from the Mp200Response the driver
 * publishes on the message bus, filtered by device name. The cases are approval and decline,
 * refused credentials, cancel and abort of a pending request, operations the engine does not
 * offer, and an unreachable engine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using HardwareLibrary;
using Implementations;
using UsaEpay;
using Xunit;
using ZalraVex.Interface;
using ZalraVex.Mp200;
using static Tests.Helpers;

namespace Tests
{
    /// <summary>
    /// Mp200 takes its credentials from the cloud stand-in and runs on the USAePay engine stand-in, hosted here on a free port.
    /// </summary>
    [Collection("Cloud")]
    public class Mp200Tests : IDisposable
    {
        /// <summary>
        /// Started in the constructor and stopped in Dispose. It loads its data from data.json in
        /// the test output directory.
        /// </summary>
        private readonly UsaEpayServer _engine;
        /// <summary>
        /// Field initializers run before the constructor body, so the port is known when the server
        /// is created.
        /// </summary>
        private readonly int _port = FreePort();

        public Mp200Tests(CloudFixture fixture)
        {
            // Both ServiceLayer settings are static and shared by the whole process. Tests in one
            // xUnit collection do not run in parallel, so the "Cloud" collection keeps tests that
            // set them from overlapping. Dispose sets both back to null.
            ServiceLayer.CloudEnvironment = ServiceLayer.Environments.Custom;
            ServiceLayer.CustomCloudEnvironment = fixture.CloudUrl;
            _engine = new UsaEpayServer(_port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            _engine.Start();
            // Every test sets this after its own server starts. UnreachableEngineFailsPlainly
            // replaces it with a dead port, and the next test's constructor sets it back.
            PointEngineAt($"http://localhost:{_port}/api/v2/");
        }

        public void Dispose()
        {
            _engine.Stop();
            ServiceLayer.CloudEnvironment = null;
            ServiceLayer.CustomCloudEnvironment = null;
        }

        /// <summary>
        /// Sets appSettings "UsaEpayBaseUrl" for this process: AppSettings itself is read-only, so in
        /// the settings Mono's configuration system builds it from.
        /// </summary>
        private static void PointEngineAt(string url)
        {
            // Reflection reaches ConfigurationManager's non-public static "configSystem" field and
            // that object's non-public Configuration property. The whole lookup depends on those
            // internal names existing in the runtime.
            object system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var settings = ((System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system)).AppSettings.Settings;
            // Removing the key first leaves exactly one entry for it, holding only the new URL.
            settings.Remove("UsaEpayBaseUrl");
            settings.Add("UsaEpayBaseUrl", url);
        }

        /// <summary>
        /// Source key 7 is the default because the cloud holds credentials for it;
        /// WrongCredentialsAreRefused passes 8, which has none. The tip and OriginalUniqueTransRef
        /// are set so the test can check that the response carries them back.
        /// </summary>
        private static Mp200 NewDevice(string transType, decimal amount, out EasyIntegrator ei, int sourceKeyId = 7)
        {
            ei = new EasyIntegrator();
            ei.TransFields = new TransFields(ei) { TransType = transType, AmountTotal = amount, AmountTip = 2.25m, OriginalUniqueTransRef = "ORIG-1" };
            ei.ResultsFields = new ResultsFields(ei);
            ei.CommunicationFields = new CommunicationFields(ei) { TranslogTest = true };
            var device = new Device { Id = new Guid("a1000000-0000-4000-8000-000000000005"), DeviceType = "MP200", DeviceName = "mp-" + Guid.NewGuid(), SourceKeyId = sourceKeyId, DeviceKey = "sa_MP200TESTDEVICEKEY01" };
            return new Mp200(device, "pos-1", ei) { UniqueTransId = "U1", TransactionId = Guid.NewGuid() };
        }

        /// <summary>
        /// Runs the transaction and returns the Mp200Response this device sent.
        /// </summary>
        private static Mp200Response Run(Mp200 device, Action<Mp200> run = null)
        {
            // With no action given, the device runs DoTransaction(null). Other tests pass an
            // action to catch the response from another call, such as RequestSignature.
            return Sent<Mp200Response>(() => (run ?? (d => d.DoTransaction(null)))(device), r => r.DeviceName == device.DeviceName);
        }

        [Theory]
        [InlineData(12.34, true, "Approved", "1234")]
        [InlineData(10.13, false, "Declined", "0")]
        public void SaleIsApprovedOrDeclinedByTheEngine(decimal amount, bool approved, string text, string authAmount)
        {
            Mp200 device = NewDevice("CreditSale", amount, out EasyIntegrator ei);
            Assert.True(device.CheckConnection());
            Assert.True(device.IsActive());

            Mp200Response response = Run(device);

            // An approved 12.34 gives AuthAmount "1234" in cents, while a decline reports "0". The
            // tip comes back as "2.25" with its decimal point, unlike the amount.
            Assert.Equal(new object[] { approved, text, authAmount, "2.25" }, new object[] { response.ResultStatus, response.ResultText, response.AuthAmount, response.TipAmount });
            // Only an approval carries a six-character auth code.
            Assert.Equal(approved, response.AuthCode.Length == 6);
            Assert.Equal(new object[] { "pos-1", device.DeviceId, device.TransactionId, "U1", "ORIG-1" },
                new object[] { response.From, response.DeviceId, response.TransactionId, response.UniqueTransId, response.OriginalTransRef });
            // Timestamp reads as yyyyMMddHHmmss and must fall within five minutes of now.
            DateTime when = DateTime.ParseExact(response.Timestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTime.Now - when).TotalMinutes) < 5);
            // The driver also copies the result text into ResultsFields.ResultMessage.
            Assert.Equal(text, ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void WrongCredentialsAreRefused()
        {
            // The cloud has no credentials for source key 8: the engine refuses the empty ones.
            Mp200 device = NewDevice("CreditSale", 5m, out EasyIntegrator ei, sourceKeyId: 8);

            // CheckConnection fails, and ResultMessage carries the HTTP 401 status.
            Assert.False(device.CheckConnection());
            Assert.Contains("(401)", ei.ResultsFields.ResultMessage);

            Mp200Response response = Run(device);
            // The transaction still publishes a failed response that carries the engine's refusal
            // text.
            Assert.False(response.ResultStatus);
            Assert.Contains("(401): Invalid source key or pin", response.ResultText);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelOrAbortStopsThePendingRequest(bool abort)
        {
            // cents .99: the engine keeps the request pending until a cancel reaches it
            Mp200 device = NewDevice("CreditSale", 20.99m, out _);
            Mp200Response response = null;
            Assert.True(CancelUntilDone(() => response = Run(device), device.DeviceName, abort));
            // The cancelled request comes back failed with "canceled" and no RefNum.
            Assert.Equal(new object[] { false, "canceled", null }, new object[] { response.ResultStatus, response.ResultText, response.RefNum });
        }

        [Fact]
        public void WhatTheEngineDoesNotOfferIsSaidPlainly()
        {
            Mp200 device = NewDevice("Void", 1m, out EasyIntegrator ei);

            Mp200Response response = Run(device);
            // A Void gets a failed response with a fixed message naming the unsupported type.
            Assert.Equal(new object[] { false, "The USAePay payment engine does not run Void on the MP200." }, new object[] { response.ResultStatus, response.ResultText });

            // RequestSignature publishes a response whose text mentions a signature. Reboot and
            // DisplayText return false. ShowForm returns nothing, so its outcome is checked only
            // through ResultMessage.
            Assert.Contains("signature", Run(device, d => d.RequestSignature()).ResultText);
            Assert.False(device.Reboot());
            Assert.Contains("reboot", ei.ResultsFields.ResultMessage);
            Assert.False(device.DisplayText("hello"));
            Assert.Contains("text", ei.ResultsFields.ResultMessage);
            device.ShowForm();
            Assert.Contains("form", ei.ResultsFields.ResultMessage);
        }

        [Fact]
        public void UnreachableEngineFailsPlainly()
        {
            // This points the engine URL at a port with no listener for this test only. The next
            // test's constructor restores its own URL.
            PointEngineAt($"http://localhost:{FreePort()}/api/v2/");
            Mp200 device = NewDevice("CreditSale", 1m, out EasyIntegrator ei);
            Assert.False(device.IsActive());
            // Only the start of the message is checked. The rest is not checked.
            Assert.StartsWith("Could not reach the USAePay payment engine", ei.ResultsFields.ResultMessage);
            Mp200Response response = Run(device);
            Assert.False(response.ResultStatus);
            Assert.StartsWith("Could not reach the USAePay payment engine", response.ResultText);
        }
    }
}
