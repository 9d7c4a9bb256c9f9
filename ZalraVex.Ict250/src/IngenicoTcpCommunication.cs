/*
 * Sends one request to the iCT250 over a new TCP connection and returns the fields of its reply.
 * A frame is STX, the fields joined by FS, ETX and an LRC byte (XOR of every byte after STX up to
 * and including ETX); text is UTF-8. Each side answers a frame with ACK, or NAK on a bad LRC, and
 * the sender then sends it again (at most MaxAttempts times). Failures are logged on MessageBus and
 * come back as null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Messaging;
using Messaging.Messages;

namespace ZalraVex.Ict250
{
    internal class IngenicoTcpCommunication
    {
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, FS = 0x1C;
        private const int MaxAttempts = 3;
        private const int ConnectMilliseconds = 5000;
        private const int AckMilliseconds = 3000;

        private readonly string _ip;
        private readonly string _tcpPort;

        public IngenicoTcpCommunication(string ip, string tcpPort)
        {
            _ip = ip;
            _tcpPort = tcpPort;
        }

        /// <summary>
        /// Sends the fields and waits up to replySeconds for the reply.
        /// </summary>
        /// <returns>The reply's fields (command, response code, message, ...), null on failure</returns>
        public string[] Send(int replySeconds, params string[] fields)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(_ip, int.Parse(_tcpPort)).Wait(ConnectMilliseconds))
                    {
                        throw new TimeoutException("no connection within " + ConnectMilliseconds + " ms");
                    }
                    NetworkStream stream = client.GetStream();
                    client.ReceiveTimeout = AckMilliseconds;
                    if (!WriteFrame(stream, fields))
                    {
                        throw new IOException("the terminal did not acknowledge " + fields[0]);
                    }
                    client.ReceiveTimeout = replySeconds * 1000;
                    string[] reply = ReadFrame(stream);
                    if (reply == null)
                    {
                        throw new IOException("no valid reply to " + fields[0]);
                    }
                    return reply;
                }
            }
            catch (Exception e)
            {
                Exception cause = e is AggregateException ? e.GetBaseException() : e;
                MessageBus.Send(new LogMessage { Text = string.Format("Error in IngenicoTcpCommunication.Send {0} to {1}:{2}: {3}", fields[0], _ip, _tcpPort, cause.Message) });
                return null;
            }
        }

        private static bool WriteFrame(Stream stream, string[] fields)
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Join(((char)FS).ToString(), fields));
            byte lrc = data.Aggregate(ETX, (x, y) => (byte)(x ^ y));
            byte[] frame = new[] { STX }.Concat(data).Concat(new[] { ETX, lrc }).ToArray();
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                stream.Write(frame, 0, frame.Length);
                int answer = stream.ReadByte();
                if (answer == ACK)
                {
                    return true;
                }
                if (answer != NAK)
                {
                    return false;
                }
            }
            return false;
        }

        private static string[] ReadFrame(Stream stream)
        {
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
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
                byte lrc = ETX;
                while ((b = stream.ReadByte()) != ETX)
                {
                    if (b < 0)
                    {
                        return null;
                    }
                    data.WriteByte((byte)b);
                    lrc ^= (byte)b;
                }
                if (stream.ReadByte() == lrc)
                {
                    stream.WriteByte(ACK);
                    return Encoding.UTF8.GetString(data.ToArray()).Split((char)FS);
                }
                stream.WriteByte(NAK);
            }
            return null;
        }
    }
}
