/*
 * An MvvmLight bus message carrying a PAX payment reply as text, with amounts in cents.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    /// <summary>
    /// A PAX terminal's payment reply; amounts are in cents, Timestamp is yyyyMMddHHmmss.
    /// </summary>
    public class PosLinkPaymentResponse : MessageBase
    {
        public string ResultTxt { get; set; }
        public string Message { get; set; }
        public string CardType { get; set; }
        public string BogusAccountNum { get; set; }
        /// <summary>
        /// In cents, so "1250" means 12.50 and must be divided by 100.
        /// </summary>
        public string ApprovedAmount { get; set; }
        public string AuthCode { get; set; }
        public string AvsResponse { get; set; }
        public string CvResponse { get; set; }
        public string RefNum { get; set; }
        public string Timestamp { get; set; }
        public string ExtData { get; set; }
        public string Signature { get; set; }
    }
}
