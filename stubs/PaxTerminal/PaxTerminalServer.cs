/*
 * Stands in for a PAX device (the MT30S signature pad and the S80 terminal) on a loopback TCP port.
 * It speaks the framing that ZalraVex.Mt30S.PaxTcpCommunication uses: a command arrives as
 * STX, FS-separated fields, ETX and an LRC (XOR of everything after STX); a good one is answered
 * with ACK (a bad LRC with NAK, and the driver resends), then the reply goes out in the same
 * framing; the driver answers it with ACK (then EOT ends the exchange) or NAK (the reply is sent
 * again). What each command answers is worked out in PaxTerminalCommands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PaxTerminal
{
    public class PaxTerminalServer
    {
        public const byte STX = 0x02, ETX = 0x03, FS = 0x1C, ACK = 0x06, NAK = 0x15, EOT = 0x04;

        // The driver reads its ACK and then reads on while more bytes are pending, so the reply
        // waits this long after the ACK to arrive on its own.
        private const int AckSettleMs = 200;

        private readonly int _port;
        private readonly PaxTerminalCommands _terminal;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private volatile bool _running;

        public PaxTerminalServer(int port)
        {
            _port = port;
            _terminal = new PaxTerminalCommands(port);
        }

        /// <summary>Answers the signature request with SIGNATURE FILE NOT EXIST.</summary>
        public bool NoSignature
        {
            get { return _terminal.NoSignature; }
            set { _terminal.NoSignature = value; }
        }

        /// <summary>How many of the next replies go out with a wrong LRC.</summary>
        public int BadLrcReplies { get; set; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            _running = true;
            new Thread(Accept) { IsBackground = true, Name = "PaxTerminal accept" }.Start();
        }

        public void Stop()
        {
            _running = false;
            _listener?.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void Accept()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                lock (_clients)
                    _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "PaxTerminal client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (_running)
                {
                    string data = ReadCommand(stream);
                    if (data == null)
                        return;

                    Thread.Sleep(AckSettleMs);
                    string[] fields = data.Split((char)FS);
                    Console.WriteLine("PaxTerminal <- {0}", string.Join("|", fields));
                    string[] reply = _terminal.Handle(fields, () => IsClosed(client));
                    if (reply == null)
                    {
                        Console.WriteLine("PaxTerminal: {0} dropped, the driver closed the connection", fields[0]);
                        return;
                    }

                    Console.WriteLine("PaxTerminal -> {0}", string.Join("|", reply));
                    if (!SendReply(stream, string.Join(((char)FS).ToString(), reply)))
                        return;
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>
        /// Reads one framed command and answers ACK, or NAK for a wrong LRC and reads the resend.
        /// Bytes outside a frame (the driver's spare ACKs) are skipped. Null when the driver hangs up.
        /// </summary>
        private static string ReadCommand(NetworkStream stream)
        {
            while (true)
            {
                int b;
                do
                {
                    b = stream.ReadByte();
                    if (b < 0)
                        return null;
                } while (b != STX);

                var data = new StringBuilder();
                while ((b = stream.ReadByte()) != ETX)
                {
                    if (b < 0)
                        return null;
                    data.Append((char)b);
                }

                int lrc = stream.ReadByte();
                if (lrc < 0)
                    return null;

                if (lrc == Lrc(data + ((char)ETX).ToString()))
                {
                    stream.WriteByte(ACK);
                    return data.ToString();
                }

                stream.WriteByte(NAK);
            }
        }

        /// <summary>
        /// Sends the reply and waits for the driver's answer: ACK is followed by EOT, NAK by the
        /// reply again. False when the driver hangs up instead.
        /// </summary>
        private bool SendReply(NetworkStream stream, string data)
        {
            string body = data + ((char)ETX).ToString();
            while (true)
            {
                char lrc = Lrc(body);
                if (BadLrcReplies > 0)
                {
                    BadLrcReplies--;
                    lrc = (char)(lrc ^ 0x01);
                }

                byte[] frame = Encoding.ASCII.GetBytes((char)STX + body + lrc);
                stream.Write(frame, 0, frame.Length);

                int answer;
                do
                {
                    answer = stream.ReadByte();
                    if (answer < 0)
                        return false;
                } while (answer != ACK && answer != NAK);

                if (answer == ACK)
                {
                    stream.WriteByte(EOT);
                    return true;
                }
            }
        }

        private static char Lrc(string text)
        {
            int lrc = 0;
            foreach (char c in text)
                lrc ^= c;
            return (char)lrc;
        }

        private static bool IsClosed(TcpClient client)
        {
            try
            {
                return client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
