using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HardwareLibrary;
using Implementations;
using IngenicoTerminal;
using Messaging;
using Xunit;
using ZalraVex.Ict250;
using ZalraVex.Interface;

namespace Tests
{
    public class Ict250Tests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Ict250 NewDevice(int port, string transType, decimal amount, out EasyIntegrator ei)
        {
            ei = new EasyIntegrator();
            ei.TransFields = new TransFields(ei) { TransType = transType, AmountTotal = amount };
            ei.ResultsFields = new ResultsFields(ei);
            var device = new Device { Id = Guid.NewGuid(), DeviceName = "ict-" + Guid.NewGuid(), IpAddress = "127.0.0.1", TcpPort = port.ToString() };
            return new Ict250(device, "pos-1", ei) { UniqueTransId = "U1", TransactionId = Guid.NewGuid() };
        }

        /// <summary>
        /// Runs the transaction and returns the IngenicoPaymentResponse this device sent.
        /// </summary>
        private static IngenicoPaymentResponse Run(Ict250 device, TransactionDetails original = null)
        {
            IngenicoPaymentResponse response = null;
            var recipient = new object();
            MessageBus.Receive<IngenicoPaymentResponse>(recipient, r => { if (r.DeviceName == device.DeviceName) response = r; });
            try
            {
                device.DoTransaction(original);
            }
            finally
            {
                MessageBus.UnRegister<IngenicoPaymentResponse>(recipient);
            }
            Assert.NotNull(response);
            return response;
        }

        [Theory]
        [InlineData(12.34, "00", "APPROVED")]
        [InlineData(10.05, "05", "DECLINED")]
        public void SaleIsApprovedOrDeclinedByTheTerminal(decimal amount, string code, string message)
        {
            int port = FreePort();
            var terminal = new IngenicoTerminalServer(port);
            terminal.Start();
            try
            {
                Ict250 device = NewDevice(port, "CreditSale", amount, out EasyIntegrator ei);
                Assert.True(device.CheckConnection());
                Assert.True(device.IsActive());

                IngenicoPaymentResponse response = Run(device);

                Assert.Equal(code, response.ResponseCode);
                Assert.Equal(message, response.ResponseMessage);
                Assert.Equal(((int)(amount * 100)).ToString(), response.TotalAmount);
                Assert.Equal("VS", CardTypeParser.GetCardType(response.CardIssuerCode, true));
                Assert.EndsWith("9017", response.CardAccount);
                Assert.StartsWith("****", response.CardAccount);
                Assert.Equal(code == "00", response.ApprovalCode.Length == 6);
                Assert.Equal("pos-1", response.From);
                Assert.Equal(device.DeviceId, response.DeviceId);
                Assert.Equal(device.TransactionId, response.TransactionId);
                Assert.Equal("U1", response.UniqueTransId);
                Assert.False(string.IsNullOrEmpty(response.SerialNumber));
                Assert.Equal("000001", response.InvoiceNumber);
                Assert.Contains(message, response.Receipt);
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
                IngenicoPaymentResponse sale = Run(NewDevice(port, "CreditSale", 7.50m, out _));
                var original = new TransactionDetails { UniqueTransId = "ICT" + sale.InvoiceNumber };

                IngenicoPaymentResponse voided = Run(NewDevice(port, "Void", 0, out _), original);
                IngenicoPaymentResponse again = Run(NewDevice(port, "Void", 0, out _), original);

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
            Ict250 device = NewDevice(FreePort(), "CreditSale", 1m, out EasyIntegrator ei);

            Assert.False(device.CheckConnection());
            Assert.Equal("Could not connect to the ICT250 terminal.", ei.ResultsFields.ResultMessage);
            Assert.False(device.DisplayText("hello"));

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
                Assert.True(Mp200Tests.CancelUntilDone(() => response = Run(device), device.DeviceName, abort));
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
