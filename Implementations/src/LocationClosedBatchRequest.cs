/*
 * Records the outcome of closing a batch for one device at a location: credit, debit and gift
 * counts, settled totals and result messages, taken from close-batch fields.
 */
namespace Implementations
{
    using ZalraVex.Interface;

    public class LocationClosedBatchRequest
    {
        public string RemoteTransactionId { get; set; }

        public int LocationKey { get; set; }

        public string DeviceName { get; set; }

        public int CreditCount { get; set; }

        public string CreditResultMessage { get; set; }

        public decimal CreditSettled { get; set; }

        public int DebitCount { get; set; }

        public string DebitResultMessage { get; set; }

        public decimal DebitSettled { get; set; }

        public int GiftCount { get; set; }

        public string GiftResultMessage { get; set; }

        public decimal GiftSettled { get; set; }

        /// <summary>
        /// Location key, device name and transaction id are always set first; when closeBatchFields
        /// is null the constructor returns early, leaving counts and totals at 0 and messages null.
        /// Otherwise it copies the credit and debit counts, messages and settled totals, and the
        /// gift count and settled total.
        /// </summary>
        public LocationClosedBatchRequest(string deviceName, int locationKey, ICloseBatchFields closeBatchFields, string transactionId)
        {
            LocationKey = locationKey;
            DeviceName = deviceName;
            RemoteTransactionId = transactionId;


            if (closeBatchFields == null)
            {
                return;
            }

            CreditCount = closeBatchFields.CreditCount;
            CreditResultMessage = closeBatchFields.CreditResultMessage;
            CreditSettled = closeBatchFields.CreditSettled;
            DebitCount = closeBatchFields.DebitCount;
            DebitResultMessage = closeBatchFields.DebitResultMessage;
            DebitSettled = closeBatchFields.DebitSettled;
            GiftCount = closeBatchFields.GiftCount;
            GiftSettled = closeBatchFields.GiftSettled;
        }
    }
}
