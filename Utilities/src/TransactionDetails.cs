using System;

namespace Utilities
{
    /// <summary>
    /// A transaction as the transaction log (TSL) keeps it.
    /// </summary>
    public class TransactionDetails
    {
        public Guid? TransactionID { get; set; }
        public string UniqueTransId { get; set; }
        public string UniqueTransRef { get; set; }
        public string TransactionType { get; set; }
        public string ResultStatus { get; set; }
        public decimal? AmountProcessed { get; set; }
        public string MaskedAccount { get; set; }
        public string AccountExpiryDate { get; set; }
    }
}
