/*
 * Stands in for an Ingenico iCT250 payment terminal on a loopback TCP port, answering what the
 * ZalraVex.Ict250 driver sends.
 *
 * Protocol (one request per connection): a frame is STX, the fields joined by FS, ETX and an LRC
 * byte (XOR of every byte after STX up to and including ETX); text is UTF-8. The receiver answers a
 * frame with ACK, or NAK on a bad LRC, and the sender then sends it again (at most 3 times).
 * Requests and the fields of their replies (every reply starts with the command, a response code
 * and a message):
 *   SALE|RETURN amountCents tipCents ecrRef -> approvalCode issuerCode maskedAccount totalCents
 *                                                invoice merchantId batch MMddyy HHmmss receipt
 *   VOID invoice ecrRef                      -> as SALE
 *   STATUS                                   -> serialNumber (message READY or BUSY)
 *   DISPLAY text, REBOOT, CANCEL             -> nothing more
 * Rules: the total (amount + tip) is declined ("05") when its cents are 05; when its cents are 09
 * the terminal waits CardWaitSeconds for the card, and a CANCEL (or REBOOT) in that time ends the
 * request with "CN"; otherwise approved ("00"). A VOID is approved for an approved, not yet voided
 * invoice of this run. Invoice numbers count up from 1 per payment request; the card is the
 * stand-in's own test Visa.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IngenicoTerminal
{
    public class IngenicoTerminalServer
    {
        public const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, FS = 0x1C;

        public const int CardWaitSeconds = 30;

        private const string SerialNumber = "ICT250-10475";
        private const string MerchantId = "4445012345678";
        private const string BatchNumber = "001";
        private const string IssuerCode = "VISA";
        private const string CardNumber = "4300123456789017";

        private readonly int _port;
        private readonly object _lock = new object();
        private readonly Dictionary<int, Payment> _payments = new Dictionary<int, Payment>();
        private TcpListener _listener;
        private int _lastInvoice;
        private ManualResetEvent _cancel;
        private string _display = "WELCOME";

        public IngenicoTerminalServer(int port)
        {
            _port = port;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_lock)
            {
                _cancel?.Set();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    client.ReceiveTimeout = 5000;
                    string[] request = ReadFrame(stream);
                    if (request == null)
                    {
                        return;
                    }
                    Console.WriteLine("<- {0}", string.Join("|", request));
                    string[] reply = Answer(request);
                    Console.WriteLine("-> {0}", string.Join("|", reply).Replace("\n", " / "));
                    WriteFrame(stream, reply);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection ended: {0}", e.Message);
            }
        }

        private string[] Answer(string[] request)
        {
            switch (request[0])
            {
                case "SALE":
                case "RETURN":
                    return Pay(request);
                case "VOID":
                    return Void(request);
                case "STATUS":
                    lock (_lock)
                    {
                        return new[] { "STATUS", "00", _cancel == null ? "READY" : "BUSY", SerialNumber };
                    }
                case "DISPLAY":
                    _display = Field(request, 1);
                    Console.WriteLine("[display] {0}", _display);
                    return new[] { "DISPLAY", "00", "DISPLAYED" };
                case "REBOOT":
                    lock (_lock)
                    {
                        _cancel?.Set();
                    }
                    _display = "WELCOME";
                    return new[] { "REBOOT", "00", "REBOOTING" };
                case "CANCEL":
                    lock (_lock)
                    {
                        if (_cancel == null)
                        {
                            return new[] { "CANCEL", "12", "NO REQUEST RUNNING" };
                        }
                        _cancel.Set();
                        return new[] { "CANCEL", "00", "CANCELLED" };
                    }
                default:
                    return new[] { request[0], "12", "UNKNOWN COMMAND" };
            }
        }

        private string[] Pay(string[] request)
        {
            string command = request[0];
            long amount, tip;
            if (!long.TryParse(Field(request, 1), out amount) || !long.TryParse(Field(request, 2), out tip) || amount <= 0 || tip < 0)
            {
                return new[] { command, "13", "INVALID AMOUNT" };
            }
            long total = amount + tip;

            var cancel = new ManualResetEvent(false);
            int invoice;
            lock (_lock)
            {
                if (_cancel != null)
                {
                    return new[] { command, "BY", "TERMINAL BUSY" };
                }
                _cancel = cancel;
                invoice = ++_lastInvoice;
            }

            try
            {
                if (total % 100 == 9 && cancel.WaitOne(TimeSpan.FromSeconds(CardWaitSeconds)))
                {
                    return Reply(command, "CN", "CANCELLED", string.Empty, total, invoice, false);
                }
                if (total % 100 == 5)
                {
                    return Reply(command, "05", "DECLINED", string.Empty, total, invoice, true);
                }

                string approval = ((invoice * 7919L + total) % 1000000).ToString("D6");
                lock (_lock)
                {
                    _payments[invoice] = new Payment { Total = total };
                }
                return Reply(command, "00", "APPROVED", approval, total, invoice, true);
            }
            finally
            {
                lock (_lock)
                {
                    _cancel = null;
                }
            }
        }

        private string[] Void(string[] request)
        {
            int original;
            int.TryParse(Field(request, 1), out original);
            Payment payment;
            int invoice;
            lock (_lock)
            {
                invoice = ++_lastInvoice;
                if (!_payments.TryGetValue(original, out payment))
                {
                    return Reply("VOID", "25", "TRANSACTION NOT FOUND", string.Empty, 0, invoice, false);
                }
                if (payment.Voided)
                {
                    return Reply("VOID", "05", "ALREADY VOIDED", string.Empty, payment.Total, invoice, true);
                }
                payment.Voided = true;
            }
            string approval = ((invoice * 7919L + payment.Total) % 1000000).ToString("D6");
            return Reply("VOID", "00", "APPROVED", approval, payment.Total, invoice, true);
        }

        private string[] Reply(string command, string code, string message, string approval, long total, int invoice, bool cardRead)
        {
            DateTime now = DateTime.Now;
            string masked = cardRead ? new string('*', CardNumber.Length - 4) + CardNumber.Substring(CardNumber.Length - 4) : string.Empty;
            string invoiceText = invoice.ToString("D6");
            string receipt = string.Join("\n",
                "ICT250 TEST TERMINAL",
                "MID " + MerchantId + "  BATCH " + BatchNumber,
                now.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture),
                command + "  INV " + invoiceText,
                cardRead ? IssuerCode + " " + masked : "NO CARD",
                "TOTAL " + (total / 100m).ToString("0.00", CultureInfo.InvariantCulture),
                code == "00" ? message + " " + approval : message);
            return new[]
            {
                command, code, message, approval, cardRead ? IssuerCode : string.Empty, masked,
                total.ToString(CultureInfo.InvariantCulture), invoiceText, MerchantId, BatchNumber,
                now.ToString("MMddyy", CultureInfo.InvariantCulture), now.ToString("HHmmss", CultureInfo.InvariantCulture), receipt
            };
        }

        private static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index] : string.Empty;
        }

        /// <summary>
        /// Reads one frame, answering NAK to a bad LRC (the sender resends) and ACK to a good one.
        /// Null when the peer closes first.
        /// </summary>
        private static string[] ReadFrame(Stream stream)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int b;
                while ((b = stream.ReadByte()) != STX)
                {
                    if (b < 0)
                    {
                        return null;
                    }
                }
                var data = new MemoryStream();
                byte lrc = 0;
                while ((b = stream.ReadByte()) != ETX)
                {
                    if (b < 0)
                    {
                        return null;
                    }
                    data.WriteByte((byte)b);
                    lrc ^= (byte)b;
                }
                lrc ^= ETX;
                if (stream.ReadByte() == lrc)
                {
                    stream.WriteByte(ACK);
                    return Encoding.UTF8.GetString(data.ToArray()).Split((char)FS);
                }
                stream.WriteByte(NAK);
            }
            return null;
        }

        /// <summary>
        /// Writes one frame and waits for its ACK, sending it again on NAK.
        /// </summary>
        private static void WriteFrame(Stream stream, string[] fields)
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Join(((char)FS).ToString(), fields));
            byte lrc = data.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
            byte[] frame = new[] { STX }.Concat(data).Concat(new[] { ETX, (byte)(lrc ^ ETX) }).ToArray();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                stream.Write(frame, 0, frame.Length);
                if (stream.ReadByte() != NAK)
                {
                    return;
                }
            }
        }

        private class Payment
        {
            public long Total;
            public bool Voided;
        }
    }
}
