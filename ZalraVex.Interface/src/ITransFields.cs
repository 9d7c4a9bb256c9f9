/*
 * A request's inputs: transaction type, amounts, card and billing data, references, cashier and
 * report parameters. TransType chooses the device path.
 */
namespace ZalraVex.Interface
{
    /// <summary>
    /// What a request asks for. safeClone gives the copy that may leave the machine.
    /// </summary>
    public interface ITransFields
    {
        string TransType { get; set; }
        /// <summary>
        /// Ict250 sends this in whole cents, rounded half away from zero (12.345 gives 1235), while
        /// Mp200 sends it as dollars with two decimals.
        /// </summary>
        decimal AmountTotal { get; set; }
        decimal AmountTip { get; set; }
        string UniqueTransRef { get; set; }
        /// <summary>
        /// Ict250 voids with this only when the original TransactionDetails has no UniqueTransId,
        /// and drops a leading ICT.
        /// </summary>
        string OriginalUniqueTransRef { get; set; }
        string AccountData { get; set; }
        string AccountExpirationDate { get; set; }
        string CVVNumber { get; set; }
        string BillingName { get; set; }
        string BillingStreetAddress { get; set; }
        string BillingZip { get; set; }
        string ApprovalNumber { get; set; }
        string TransactionReference { get; set; }
        string Cashier { get; set; }
        string text { get; set; }
        bool AllowPartialApprovals { get; set; }
        string ReportName { get; set; }
        string Format { get; set; }
        string fromDate { get; set; }
        string toDate { get; set; }
        ITransFields safeClone(IEasyIntegrator easyIntegrator);
    }
}
