/*
 * Runs one command against the pad over a new TCP connection. SendCommand frames the command
 * as STX, data and LRC, then writes it and resends until GetAck sees an ACK byte.
 * GetResponse then drains the reply and checks its LRC. It answers with ACK or NAK and waits for
 * EOT through GetEot, and SendCommand returns the reply's FS fields. GetSignature sends the fixed
 * signature command that way, and ParseSignatureFromResponse takes the last FS field. Every helper
 * catches its own exceptions, logs them on MessageBus and returns an empty, false or null value. A
 * failure therefore reaches the caller as an empty reply or signature and not as an exception.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Messaging;
using Messaging.Messages;

namespace ZalraVex.Mt30S
{
    /// <summary>
    /// Communicates with the MT30S pinpad on the TCP protocol.
    /// </summary>
    public class PaxTcpCommunication
    {
        /// <summary>
        /// Gets the signature data from the MT30S signature pad
        /// </summary>
        /// <param name="ip">ip of the pinpad</param>
        /// <param name="tcpPort">tcp port of the pinpad</param>
        /// <returns></returns>
        public string GetSignature(string ip, string tcpPort)
        {
            /// Command A08 sets up the printer for printing. 
            /// While MT30S only has the signature pad, we'll be utilizing this command to collect signature
            /// Command data structure of A08 on MT30S is also used for firmware update and log retreival are examples of the multiversioning of the Pax TCP command architecture.
            string[] reply = SendCommand(ip, tcpPort, "A08", "1.37", "0", string.Empty);

            // The caller gets empty text both for no signature and for an error.
            return ParseSignatureFromResponse(string.Join(((char)PaxTcpCommunicationStandards.FS).ToString(), reply));
        }

        /// <summary>
        /// Sends one command to the PAX device and returns the data fields of its reply, the reply's
        /// command code first; an empty array when the connection, the handshake or the reply fails.
        /// </summary>
        /// <param name="ip">ip of the device</param>
        /// <param name="tcpPort">tcp port of the device</param>
        /// <param name="fields">the command code and its arguments</param>
        /// <returns></returns>
        public string[] SendCommand(string ip, string tcpPort, params string[] fields)
        {
            //Initialize values
            int retryAttempts = 0;
            // Becomes true only when a read returns exactly one ACK byte, and it decides whether
            // any response is read at all.
            bool ackTaken = false;
            // Returned unchanged when the connection, the handshake or the parsing fails.
            string[] reply = new string[0];

            //Wrap TCP write up in a try/catch block because we utilize a non-MessageBus device
            try
            {
                // The using disposes the stream on every exit path; C# allows a null resource in a
                // using and simply skips Dispose for it.
                using (NetworkStream stream = GetTcpStream(ip, tcpPort))
                {
                    if (stream == null)
                        return reply;

                    // The data field holds the command code and its FS-separated arguments and
                    // ends with ETX. Because ETX is inside commandData it is covered by the LRC,
                    // which is the same layout GetResponse assumes for replies.
                    string commandData = string.Join(((char)PaxTcpCommunicationStandards.FS).ToString(), fields) + (char)PaxTcpCommunicationStandards.ETX;

                    // Command data must be in the form of <STX><CommandData><LRC> in order to be sent to MT30S
                    byte[] command = Encoding.UTF8.GetBytes(string.Format("{0}{1}{2}", (char)PaxTcpCommunicationStandards.STX, commandData, CalculateLrc(commandData)));

                    // This is the first send. The loop below adds at most MaxRetryAttempts
                    // resends, so a cap of 5 gives up to 6 writes, each followed by one ACK wait.
                    stream.Write(command, 0, command.Length);

                    ackTaken = GetAck(stream);

                    // If there is no response (ACK) from the MT30S, we're going to retry the communication for a certain amount of attempts.
                    while (!ackTaken && retryAttempts < PaxTcpCommunicationStandards.MaxRetryAttempts)
                    {
                        retryAttempts++;
                        stream.Write(command, 0, command.Length);
                        ackTaken = GetAck(stream);
                    }

                    //If ACK is not taken, it means that TCP Communication is not possible with MT30S
                    if (ackTaken)
                    {
                        // The raw response still carries STX, ETX and the LRC: the fields lie
                        // between STX and ETX.
                        string response = GetResponse(stream);
                        int etx = response.IndexOf((char)PaxTcpCommunicationStandards.ETX);
                        if (etx > 0)
                            reply = response.Substring(1, etx - 1).Split((char)PaxTcpCommunicationStandards.FS);
                    }
                }
            }
            catch (Exception e)
            {
                // This mainly catches failed Write calls, which no helper wraps. reply is
                // still empty here because it is assigned only after a response is parsed.
                MessageBus.Send(new LogMessage() {Text = string.Format("Error in PaxTcpCommunication.SendCommand: {0}", e.Message)});
            }

            return reply;
        }

        /// <summary>
        /// Signature data retrieved from MT30S with command A08 returns "SIGNATURE FILE NOT EXIST" text if there is no signature data available.
        /// This method parses given text and returns a string of signature data.
        /// </summary>
        /// <param name="response">Response of command A08 from MT30S</param>
        /// <returns></returns>
        private string ParseSignatureFromResponse(string response)
        {
            try
            {
                //The data we need to parse is taken in the last field, after the last FS character.
                string[] responseItems = response.Split((char)PaxTcpCommunicationStandards.FS);
                // Split always returns at least one element, so an empty response gives one empty
                // field and the method returns empty text. Example: a reply ending in FS, ABC,
                // ETX, LRC gives a last field of ABC followed by ETX and the LRC.
                string signatureCandidate = responseItems.Length != 0 ? responseItems[responseItems.Length - 1] : string.Empty;

                // Cutting at the first ETX drops both the ETX and the trailing LRC character,
                // which leaves ABC in the example above.
                if (signatureCandidate.Contains((char)PaxTcpCommunicationStandards.ETX))
                    signatureCandidate = signatureCandidate.Remove(signatureCandidate.IndexOf((char)PaxTcpCommunicationStandards.ETX));

                // The device's no-signature text is mapped to empty text, so callers get the same
                // result as for a failure.
                return signatureCandidate.Equals(PaxTcpCommunicationStandards.SIGNATURE_FILE_NOT_EXIST)
                    ? string.Empty
                    : signatureCandidate;

            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage()
                {
                    Text = string.Format("Error in PaxTcpCommunication.ParseSignatureFromResponse: {0}", e.Message)
                });
                return string.Empty;
            }
        }

        /// <summary>
        /// LRC is the XOR value of all the characters in given string 
        /// </summary>
        /// <param name="checkedString"></param>
        /// <returns></returns>
        private char CalculateLrc(string checkedString)
        {
            try
            {
                // XOR is applied over every character, so order does not matter and an empty
                // string gives 0. Example: for AB, 0x41 XOR 0x42 = 0x03. The command characters
                // are all ASCII, so the result stays below 0x80 and UTF8 encodes it as a single
                // byte.
                int lrc = 0;

                foreach (char item in checkedString.ToCharArray())
                {
                    lrc ^= item;
                }

                return (char)lrc;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.CalculateLrc: {0}", e.Message) });
                return '\0';
            }
        }

        /// <summary>
        /// Gets the MT30S TCP client's stream with given tcp port and ip address.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="tcpPort"></param>
        /// <returns></returns>
        protected virtual NetworkStream GetTcpStream(string ip, string tcpPort)
        {
            // GetSignature obtains its stream only here, so a subclass can override this method to
            // supply a different stream.
            TcpClient client = new TcpClient();
            try
            {
                // Int32.Parse throws on a non-numeric or out-of-range port. Like a refused
                // connection, this is logged, the client is closed and null is returned, which
                // GetSignature treats as no signature.
                client.Connect(ip, Int32.Parse(tcpPort));
                return client.GetStream();
            }
            catch (Exception e)
            {
                client.Close();
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.GetTcpStream: {0}", e.Message) });
                return null;
            }
        }


        /// <summary>
        /// Indicates if MT30S return receipt response in TCP communication
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private bool GetAck(NetworkStream stream)
        {
            //Set timeout period for 3 seconds
            const int timeout = 3000;
            int currentLatency = 0;

            try
            {
                Byte[] buffer = new Byte[1];

                // The first Read waits up to 3000 ms for a byte, or returns 0 if the connection
                // closes; a pad that sends nothing in that time times it out into the catch, which
                // counts as no ACK. The reply that follows an ACK is read with no time limit.
                stream.ReadTimeout = timeout;
                int i = stream.Read(buffer, 0, buffer.Length);
                stream.ReadTimeout = Timeout.Infinite;

                //Wait for all data to be coming.
                while (stream.DataAvailable && currentLatency < timeout)
                {
                    // Each extra byte overwrites buffer[0], so the test below applies to the last
                    // byte read. Waiting stops once no data is pending or after 30 sleeps of 100
                    // ms.
                    Thread.Sleep(100);
                    currentLatency += 100;
                    i = stream.Read(buffer, 0, buffer.Length);
                }

                // i is 0 when the peer has closed the stream, which counts as no ACK.
                return i == 1 && buffer[0] == PaxTcpCommunicationStandards.ACK;
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() {Text = string.Format("Error in PaxTcpCommunication.GetAck: {0}", e.Message)});
                return false;
            }
        }

        /// <summary>
        /// Waits for the EOT that ends the exchange after an ACK. On a missing or wrong byte it
        /// resends ACK and reads again, recursing until attemptCount reaches MaxRetryAttempts,
        /// which allows at most 6 reads. Nothing is returned, so the caller carries on the same way
        /// whether EOT arrived or not.
        /// </summary>
        private void GetEot(NetworkStream stream, int attemptCount = 0)
        {
            //Set timeout period for 3 seconds
            const int timeout = 3000;
            int currentLatency = 0;

            try
            {
                Byte[] buffer = new Byte[1];

                int i = stream.Read(buffer, 0, buffer.Length);

                //Wait for all data to be coming.
                while (stream.DataAvailable && currentLatency < timeout)
                {
                    Thread.Sleep(100);
                    currentLatency += 100;
                    i = stream.Read(buffer, 0, buffer.Length);
                }

                if (i == 0 || buffer[0] != PaxTcpCommunicationStandards.EOT)
                {
                    if (attemptCount < PaxTcpCommunicationStandards.MaxRetryAttempts)
                    {
                        SendAck(stream);
                        GetEot(stream, attemptCount + 1);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.GetEot: {0}", e.Message) });
            }
        }

        /// <summary>
        /// Checks all the data in NetworkStream buffer and concat string data is returned.
        /// While TCP communication should return only one package from MT30S it's better to utilize this method to recover an incomplete MT30S response
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="attemptCount"></param>
        /// <returns></returns>
        private string GetResponse(NetworkStream stream, int attemptCount = 0)
        {
            //Set timeout period for 3 seconds
            const int timeout = 3000;
            int currentLatency = 0;

            try
            {
                // Each Read takes up to 1024 bytes, and every chunk is decoded as UTF8 and
                // appended until no data is pending or 3000 ms of sleeps have passed.
                Byte[] buffer = new Byte[1024];

                int i = stream.Read(buffer, 0, buffer.Length);
                string response = Encoding.UTF8.GetString(buffer, 0, i);

                //Wait for all data to be coming.
                while (stream.DataAvailable && currentLatency < timeout)
                {
                    Thread.Sleep(100);
                    currentLatency += 100;
                    i = stream.Read(buffer, 0, buffer.Length);
                    response += Encoding.UTF8.GetString(buffer, 0, i);
                }

                // An empty read, such as after a closed connection, returns empty text without
                // sending ACK or NAK and without a retry.
                if (string.IsNullOrEmpty(response))
                    return string.Empty;

                 // The last character is the device's LRC over everything between STX and that
                 // character, ETX included.
                 char responseLrc = response[response.Length - 1];

                // Response must be in the form of <STX><ResponseData><LRC>. so we're stripping STX and LRC in order to utilize ResponseData in calculating LRC
                string checkedResponse = response.Remove(0, 1);
                // A one-character response leaves an empty string at this point, so this Remove
                // throws and the catch returns empty text.
                checkedResponse = checkedResponse.Remove(checkedResponse.Length - 1);
                char lrc = CalculateLrc(checkedResponse);

                // Example: a reply of STX, A, B and LRC 0x03 strips to AB, whose XOR 0x03 matches.
                // On a match the device gets an ACK, its EOT is awaited, and the whole framed
                // response is returned with STX and LRC still attached.
                if (lrc.Equals(responseLrc))
                {
                    SendAck(stream);
                    GetEot(stream);
                    return response;
                }
                else
                {
                    // attemptCount counts the NAKs already sent, so the first read plus 5
                    // NAK-triggered rereads gives up to 6 reads. After the last one the method
                    // returns empty text without sending a final NAK.
                    if (attemptCount == PaxTcpCommunicationStandards.MaxRetryAttempts)
                    {
                        return string.Empty;
                    }

                    // NAK asks the device to resend, and the recursive call reads that resend with
                    // a new 3000 ms window.
                    SendNak(stream);
                    return GetResponse(stream, attemptCount + 1);
                }
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.GetResponse: {0}", e.Message) });
                return string.Empty;
            }
        }

        /// <summary>
        /// Send acknowledge(ACK) to MT30S 
        /// </summary>
        /// <param name="stream"></param>
        private void SendAck(NetworkStream stream)
        {
            try
            {
                // Write errors are logged but not raised, so GetResponse and GetEot carry on as if
                // the ACK had been sent.
                stream.Write(new[] { PaxTcpCommunicationStandards.ACK }, 0, 1);
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.SendAck: {0}", e.Message) });
            }
        }

        /// <summary>
        /// Send negative acknowledge(NAK) to MT30S. In this case, MT30S resends its data
        /// </summary>
        /// <param name="stream"></param>
        private void SendNak(NetworkStream stream)
        {
            try
            {
                // As with SendAck, a failed write is only logged, and GetResponse still goes on to
                // read the expected resend.
                stream.Write(new[] { PaxTcpCommunicationStandards.NAK }, 0, 1);
            }
            catch (Exception e)
            {
                MessageBus.Send(new LogMessage() { Text = string.Format("Error in PaxTcpCommunication.SendNak: {0}", e.Message) });
            }

        }
    }
}
