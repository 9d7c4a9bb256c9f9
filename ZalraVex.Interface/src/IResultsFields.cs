/*
 * A device's answer to a request: its status and message, amounts, card and EMV data, clocks on
 * both sides, and flags for a saved token, a duplicate or a recovered transaction.
 */
using System;

namespace ZalraVex.Interface
{
    /// <summary>
    /// What a device answered. safeClone gives the copy that may leave the machine.
    /// </summary>
    public interface IResultsFields
    {
        bool ResultStatus { get; set; }
        string ResultMessage { get; set; }
        string TransactionType { get; set; }
        string ApprovalNumberResult { get; set; }
        string BatchNumber { get; set; }
        string BillingName { get; set; }
        string AVSResponseCode { get; set; }
        string AVSResponseText { get; set; }
        string CVVResponseCode { get; set; }
        string CVVResponseText { get; set; }
        /// <summary>
        /// These three amounts are decimals, unlike the cents strings that the terminal responses
        /// carry.
        /// </summary>
        decimal AmountBalance { get; set; }
        decimal AmountProcessed { get; set; }
        decimal AmountTipped { get; set; }
        string AccountCardType { get; set; }
        string AccountExpiryDate { get; set; }
        string MaskedAccount { get; set; }
        string UniqueTransID { get; set; }
        string AccountEntryMethod { get; set; }
        string Signature { get; set; }
        string DeviceBatchNumber { get; set; }
        IReceiptFields receiptFields { get; set; }
        string AID { get; set; }
        string TSI { get; set; }
        string TVR { get; set; }
        string IAD { get; set; }
        string ARC { get; set; }
        string EMVOfflineData { get; set; }
        string CardHolderVerificationMethod { get; set; }
        string CurrencyIndicator { get; set; }
        string AuthorizationMode { get; set; }
        /// <summary>
        /// Two clocks are kept, the computer's and the terminal's, and the computer's zone offset
        /// is a whole int.
        /// </summary>
        DateTime ComputerDateTime { get; set; }
        DateTime TerminalDateTime { get; set; }
        int ComputerTimeZoneOffset { get; set; }
        string Route { get; set; }
        bool TokenSaved { get; set; }
        bool DuplicateTransaction { get; set; }
        bool RecoveredTransaction { get; set; }
        /// <summary>
        /// CID is passed by ref, so an implementation may write a new value back into the caller's
        /// variable as well as returning the copy.
        /// </summary>
        IResultsFields safeClone(IEasyIntegrator easyIntegrator, ref string CID);
        void ValidateLength();
    }
}
