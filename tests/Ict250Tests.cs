/*
 * Tests run the Ict250 driver against an IngenicoTerminalServer started on a free loopback port
 * for each test, and stop it in finally so the port is released even when an assertion fails. Each
 * test builds a fresh device with NewDevice. It reads the outcome from the IngenicoPaymentResponse
 * the driver publishes on the message bus, which Sent catches by filtering on the device name. The
 * cases are an approved sale, voiding a sale by its invoice number, an unreachable terminal, and
 * cancelling a sale the terminal is holding by either message kind.
 */
using System;
using System.Globalization;
using HardwareLibrary;
using Implementations;
using IngenicoTerminal;
using Xunit;
using ZalraVex.Ict250;
using static Tests.Helpers;

namespace Tests
{
    public class Ict250Tests
    {
        /// <summary>
        /// Builds the EasyIntegrator the driver reads its transaction type and amount from, and
        /// writes results into. The unreachable-terminal test reads ResultMessage from the
        /// ResultsFields set here. A new GUID in the device name lets Run's filter pick only this
        /// device's response off the shared bus.
        /// </summary>
        private static Ict250 NewDevice(int port, string transType, decimal amount, out EasyIntegrator ei)
        {
            ei = new EasyIntegrator();
            ei.TransFields = new TransFields(ei) { TransType = transType, AmountTotal = amount };
            ei.ResultsFields = new ResultsFields(ei);
            var device = new Device { Id = Guid.NewGuid(), DeviceName = "ict-" + Guid.NewGuid(), IpAddress = "127.0.0.1", TcpPort = port.ToString() };
            // The driver echoes UniqueTransId and TransactionId set here back in its response, and
            // the sale test checks for them.
            return new Ict250(device, "pos-1", ei) { UniqueTransId = "U1", TransactionId = Guid.NewGuid() };
        }

        /// <summary>
        /// Runs the transaction and returns the IngenicoPaymentResponse this device sent.
        /// </summary>
        private static IngenicoPaymentResponse Run(Ict250 device, TransactionDetails original = null)
        {
            // Filtering on DeviceName stops a response from another device on the bus from being
            // taken. Sent fails the test if no matching response arrives while DoTransaction runs.
            return Sent<IngenicoPaymentResponse>(() => device.DoTransaction(original), r => r.DeviceName == device.DeviceName);
        }

        [Fact]
        public void SaleIsApprovedByTheTerminal()
        {
            // FreePort stops its own listener before returning, so the server can bind the port
            // afterwards.
            int port = FreePort();
            var terminal = new IngenicoTerminalServer(port);
            terminal.Start();
            try
            {
                Ict250 device = NewDevice(port, "CreditSale", 12.34m, out _);
                Assert.True(device.CheckConnection());
                Assert.True(device.IsActive());

                IngenicoPaymentResponse response = Run(device);

                Assert.Equal("00", response.ResponseCode);
                Assert.Equal("APPROVED", response.ResponseMessage);
                // The amount comes back in cents with no decimal point: 12.34 becomes "1234".
                Assert.Equal("1234", response.TotalAmount);
                Assert.Equal(6, response.ApprovalCode.Length);
                Assert.Equal("pos-1", response.From);
                Assert.Equal(device.DeviceId, response.DeviceId);
                Assert.Equal(device.TransactionId, response.TransactionId);
                Assert.Equal("U1", response.UniqueTransId);
                Assert.Contains("APPROVED", response.Receipt);
                // TransactionDate and TransactionTime joined together read as MMddyy followed by
                // HHmmss. The five-minute window only checks that the stamp is current.
                DateTime when = DateTime.ParseExact(response.TransactionDate + response.TransactionTime, "MMddyyHHmmss", CultureInfo.InvariantCulture);
                Assert.True(Math.Abs((DateTime.Now - when).TotalMinutes) < 5);
            }
            finally
            {
                terminal.Stop();
            }
        }

        [Fact]
        public void VoidFindsTheSaleByItsInvoice()
        {
            int port = FreePort();
            var terminal = new IngenicoTerminalServer(port);
            terminal.Start();
            try
            {
                // Each step uses a new device object against the same server, so the sale record
                // the void looks up is kept by the server. The void names the sale as "ICT" plus
                // the invoice number from the sale's reply.
                IngenicoPaymentResponse sale = Run(NewDevice(port, "CreditSale", 7.50m, out _));
                var original = new TransactionDetails { UniqueTransId = "ICT" + sale.InvoiceNumber };

                IngenicoPaymentResponse voided = Run(NewDevice(port, "Void", 0, out _), original);
                // Voiding the same sale a second time is answered with "ALREADY VOIDED" instead of
                // a second approval.
                IngenicoPaymentResponse again = Run(NewDevice(port, "Void", 0, out _), original);

                // The void reports the original sale's 7.50 as "750" in cents.
                Assert.Equal(new[] { "00", "750" }, new[] { voided.ResponseCode, voided.TotalAmount });
                Assert.Equal("ALREADY VOIDED", again.ResponseMessage);
            }
            finally
            {
                terminal.Stop();
            }
        }

        [Fact]
        public void UnreachableTerminalFailsPlainly()
        {
            // A port from FreePort has no listener once FreePort returns, so every connection
            // attempt is refused.
            Ict250 device = NewDevice(FreePort(), "CreditSale", 1m, out EasyIntegrator ei);

            Assert.False(device.CheckConnection());
            Assert.Equal("Could not connect to the ICT250 terminal.", ei.ResultsFields.ResultMessage);
            Assert.False(device.DisplayText("hello"));

            // Even with no connection, DoTransaction still publishes a response, with an empty
            // code and the no-reply message, so Sent finds one.
            IngenicoPaymentResponse response = Run(device);
            Assert.True(string.IsNullOrEmpty(response.ResponseCode));
            Assert.Equal("No reply from the ICT250 terminal.", response.ResponseMessage);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelOrAbortStopsTheRunningSale(bool abort)
        {
            int port = FreePort();
            var terminal = new IngenicoTerminalServer(port);
            terminal.Start();
            try
            {
                // cents .09: the terminal waits for the card until a cancel reaches it
                Ict250 device = NewDevice(port, "CreditSale", 20.09m, out _);
                IngenicoPaymentResponse response = null;
                // CancelUntilDone sends a cancel or an abort every 100 ms while the sale thread
                // runs, so one arrives after the terminal is holding the sale. True means the
                // thread ended within 10 s.
                Assert.True(CancelUntilDone(() => response = Run(device), device.DeviceName, abort));
                // The same "CN" / "CANCELLED" reply is expected whether DeviceSoftwareCancel or
                // DeviceAbortCurrent stopped the sale.
                Assert.Equal("CN", response.ResponseCode);
                Assert.Equal("CANCELLED", response.ResponseMessage);
            }
            finally
            {
                terminal.Stop();
            }
        }
    }
}
