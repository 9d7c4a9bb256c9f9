/*
 * An MvvmLight bus message carrying an MP200 payment reply. Every field is text, so consumers must
 * parse the amounts and the timestamp themselves.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    /// <summary>
    /// An MP200 payment reply; AuthAmount is in cents, TipAmount in dollars, Timestamp is yyyyMMddHHmmss.
    /// </summary>
    public class Mp200PaymentResponse : MessageBase
    {
        public bool ResultStatus { get; set; }
        public string ResultText { get; set; }
        public string CardType { get; set; }
        public string MaskedAccountNum { get; set; }
        public string CardEntryMode { get; set; }
        /// <summary>
        /// Cents as text: "1250" means 12.50, while TipAmount needs no division.
        /// </summary>
        public string AuthAmount { get; set; }
        public string AuthCode { get; set; }
        public string AvsResponseCode { get; set; }
        public string AvsResponseText { get; set; }
        public string CvResponseCode { get; set; }
        public string CvResponseText { get; set; }
        public string RefNum { get; set; }
        public string BatchNumber { get; set; }
        public string TipAmount { get; set; }
        /// <summary>
        /// Fourteen digits: year, month, day, hour, minute, second.
        /// </summary>
        public string Timestamp { get; set; }
    }
}
