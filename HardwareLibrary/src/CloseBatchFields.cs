/*
 * Holds a device's close-batch counts and settled decimal amounts per card kind, behind
 * ICloseBatchFields; gift cards carry no result message.
 */
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// A device's close-batch totals, per card kind.
    /// </summary>
    public class CloseBatchFields : ICloseBatchFields
    {
        public int CreditCount { get; set; }
        public string CreditResultMessage { get; set; }
        public decimal CreditSettled { get; set; }
        public int DebitCount { get; set; }
        public string DebitResultMessage { get; set; }
        public decimal DebitSettled { get; set; }
        public int GiftCount { get; set; }
        public decimal GiftSettled { get; set; }
    }
}
