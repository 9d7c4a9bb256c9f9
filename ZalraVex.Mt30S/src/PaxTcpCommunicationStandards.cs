/*
 * Shared framing constants for the terminal's TCP protocol: the control bytes that wrap and
 * acknowledge messages, the text that marks an absent signature, and the retry cap used by every
 * send and read loop.
 */
namespace ZalraVex.Mt30S
{
    public class PaxTcpCommunicationStandards
    {
        /// <summary>
        /// Signature file not exists response text
        /// </summary>
        public const string SIGNATURE_FILE_NOT_EXIST = "SIGNATURE FILE NOT EXIST";

        /// <summary>
        /// Standard characters and numbers used for Pax Tcp communication
        /// </summary>
        public const byte STX = 0x02,
            ETX = 0x03,
            FS = 0x1C,
            ACK = 0x06,
            NAK = 0x15,
            EOT = 0x04;

        /// <summary>
        /// Max attempt count for read and write operations
        /// </summary>
        public const int MaxRetryAttempts = 5;
    }
}
