/*
 * Tests reach a PaxTerminalServer on a free loopback port, both through
 * PaxTcpCommunication.GetSignature directly and through the Mt30S driver. The server's
 * BadLrcReplies and NoSignature settings make it answer with replies that fail their check or with
 * no signature. A bare TcpListener that never answers covers the timeout. NewEi and NewDevice are
 * internal so that S80Tests can build its devices the same way.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HardwareLibrary;
using Implementations;
using PaxTerminal;
using Xunit;
using ZalraVex.Mt30S;
using static Tests.Helpers;

namespace Tests
{
    public class PaxTests
    {
        /// <summary>
        /// Sets only TransFields and ResultsFields. S80Tests adds ConfigFields on top of this.
        /// </summary>
        internal static EasyIntegrator NewEi(string transType)
        {
            var ei = new EasyIntegrator();
            ei.TransFields = new TransFields(ei) { TransType = transType };
            ei.ResultsFields = new ResultsFields(ei);
            return ei;
        }

        internal static Device NewDevice(int port, string type)
        {
            // The device type starts the name and a new GUID ends it, so devices from different
            // tests never share a name.
            return new Device { Id = Guid.NewGuid(), DeviceType = type, DeviceName = type + "-" + Guid.NewGuid(), IpAddress = "127.0.0.1", TcpPort = port.ToString() };
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void GetSignatureReturnsThePadsPointText(int badLrcReplies)
        {
            int port = FreePort();
            // With one bad reply the signature must still arrive, exactly as it does with none.
            var pad = new PaxTerminalServer(port) { BadLrcReplies = badLrcReplies };
            pad.Start();
            try
            {
                string signature = new PaxTcpCommunication().GetSignature("127.0.0.1", port.ToString());

                // The point text is a run of "x,y^" pairs closed by "~", and a "0,65535" pair
                // appears among them.
                Assert.EndsWith("^~", signature);
                Assert.Contains("^0,65535^", signature);
                Assert.Matches(@"^(\d+,\d+\^)+~$", signature);
            }
            finally
            {
                pad.Stop();
            }
        }

        [Theory]
        [InlineData("no signature")]
        [InlineData("refused")]
        [InlineData("bad LRC")]
        public void GetSignatureReturnsEmptyWhenThereIsNone(string problem)
        {
            int port = FreePort();
            // The "bad LRC" case has the server send 100 bad replies, enough that GetSignature
            // gives up and returns empty.
            var pad = new PaxTerminalServer(port) { NoSignature = problem == "no signature", BadLrcReplies = problem == "bad LRC" ? 100 : 0 };
            // In the "refused" case the server is never started, so the connection is refused.
            // Stop in finally still runs on the unstarted server.
            if (problem != "refused")
                pad.Start();
            try
            {
                Assert.Equal(string.Empty, new PaxTcpCommunication().GetSignature("127.0.0.1", port.ToString()));
            }
            finally
            {
                pad.Stop();
            }
        }

        [Fact]
        public void GetSignatureGivesUpOnAPadThatNeverAnswers()
        {
            int port = FreePort();
            // A started listener completes the TCP connection from its backlog but never accepts
            // or writes, so GetSignature waits for a reply that never comes.
            var silentPad = new TcpListener(IPAddress.Loopback, port);
            silentPad.Start();
            try
            {
                string signature = null;
                // Running on its own thread lets the test cap the wait at 120 s instead of hanging
                // if GetSignature never returns.
                var request = new Thread(() => signature = new PaxTcpCommunication().GetSignature("127.0.0.1", port.ToString()));
                request.Start();

                Assert.True(request.Join(TimeSpan.FromSeconds(120)));
                // Giving up yields an empty string, not null.
                Assert.Equal(string.Empty, signature);
            }
            finally
            {
                silentPad.Stop();
            }
        }

        [Fact]
        public void Mt30SSendsTheSignatureItCaptured()
        {
            int port = FreePort();
            var pad = new PaxTerminalServer(port);
            pad.Start();
            try
            {
                EasyIntegrator ei = NewEi("RequestSignature");
                Device device = NewDevice(port, "MT30S");
                var mt30 = new Mt30S(device, "pos-1", ei) { UniqueTransId = "U1", TransactionId = Guid.NewGuid() };

                Assert.True(mt30.CheckConnection());
                // RequestSignature publishes a PaxSignatureCaptured, caught here by matching the
                // device Id.
                PaxSignatureCaptured captured = Sent<PaxSignatureCaptured>(mt30.RequestSignature, m => m.DeviceId == device.Id);

                Assert.StartsWith(HardwareLibrary.Utilities.MT30PRESIG, captured.Signature);
                // The signature is the MT30PRESIG prefix followed by base64 of the UTF-8 point
                // text. That text ends in "^~", like GetSignature's result.
                string points = Encoding.UTF8.GetString(Convert.FromBase64String(captured.Signature.Substring(HardwareLibrary.Utilities.MT30PRESIG.Length)));
                Assert.EndsWith("^~", points);
                Assert.Equal("pos-1", captured.From);
                Assert.Equal("U1", captured.UniqueTransId);
                Assert.Equal(mt30.TransactionId, captured.TransactionId);
                Assert.Equal("MT30S", captured.DeviceName);
                // Same instance, not a copy.
                Assert.Same(ei.TransFields, captured.TransFields);
                // The Mt30S cannot display text: DisplayText returns false, and ResultMessage says
                // so.
                Assert.False(mt30.DisplayText("hello"));
                Assert.Contains("cannot", ei.ResultsFields.ResultMessage);
            }
            finally
            {
                pad.Stop();
            }
        }

        [Fact]
        public void Mt30SThatIsNotThereIsNotConnected()
        {
            // The port has no listener, so the connection check fails.
            var mt30 = new Mt30S(NewDevice(FreePort(), "MT30S"), "pos-1", NewEi("RequestSignature"));

            Assert.False(mt30.CheckConnection());
        }
    }
}
