/*
 * Close-batch totals per card kind: credit and debit each carry a count, a settled amount and a
 * result message, while gift carries only a count and a settled amount.
 */
namespace ZalraVex.Interface
{
    /// <summary>
    /// A device's close-batch totals, per card kind.
    /// </summary>
    public interface ICloseBatchFields
    {
        int CreditCount { get; set; }
        string CreditResultMessage { get; set; }
        decimal CreditSettled { get; set; }
        int DebitCount { get; set; }
        string DebitResultMessage { get; set; }
        decimal DebitSettled { get; set; }
        int GiftCount { get; set; }
        decimal GiftSettled { get; set; }
    }
}
