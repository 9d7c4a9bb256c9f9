/*
 * Holds a device's answer. safeClone produces an outgoing copy, and ValidateLength truncates this
 * instance in place. Both go through ForEachText, which uses reflection to rewrite every public
 * string property except Signature and Receipt. The constructors ignore the integrator they are
 * given.
 */
using System;
using System.Linq;
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// What a device answered.
    /// </summary>
    public class ResultsFields : IResultsFields
    {
        /// <summary>
        /// The cap ValidateLength applies to each text property.
        /// </summary>
        private const int MaxFieldLength = 255;

        public ResultsFields()
        {
        }

        /// <summary>
        /// The argument is not used; this behaves like the parameterless constructor.
        /// </summary>
        public ResultsFields(IEasyIntegrator easyIntegrator)
        {
        }

        public bool ResultStatus { get; set; }
        public string ResultMessage { get; set; }
        public string Result { get; set; }
        public string TransactionType { get; set; }
        public string ApprovalNumberResult { get; set; }
        public string BatchNumber { get; set; }
        public string DeviceBatchNumber { get; set; }
        public string BillingName { get; set; }
        public string AVSResponseCode { get; set; }
        public string AVSResponseText { get; set; }
        public string CVVResponseCode { get; set; }
        public string CVVResponseText { get; set; }
        public decimal AmountBalance { get; set; }
        public decimal AmountBill { get; set; }
        public decimal AmountCashBack { get; set; }
        public decimal AmountFee { get; set; }
        public decimal AmountProcessed { get; set; }
        public decimal AmountTipped { get; set; }
        public string AccountCardType { get; set; }
        public string AccountExpiryDate { get; set; }
        public string AccountEntryMethod { get; set; }
        public string AccountEntryType { get; set; }
        public string MaskedAccount { get; set; }
        public string safeMaskedAccount { get; set; }
        public string CardNickname { get; set; }
        public string UniqueTransID { get; set; }
        public string Signature { get; set; }
        public string Receipt { get; set; }
        public string MerchantId { get; set; }
        public string LocationID { get; set; }
        public IReceiptFields receiptFields { get; set; }
        public int CVMCode { get; set; }
        public string CardHolderVerificationMethod { get; set; }
        public string AID { get; set; }
        public string TSI { get; set; }
        public string TVR { get; set; }
        public string IAD { get; set; }
        public string ARC { get; set; }
        public string EMVOfflineData { get; set; }
        public string CurrencyIndicator { get; set; }
        public string AuthorizationMode { get; set; }
        public DateTime ComputerDateTime { get; set; }
        public DateTime TerminalDateTime { get; set; }
        public int ComputerTimeZoneOffset { get; set; }
        public string Route { get; set; }
        public bool TokenSaved { get; set; }
        public bool DuplicateTransaction { get; set; }
        public bool RecoveredTransaction { get; set; }

        /// <summary>
        /// A copy that may leave the machine: a full account number is masked and no text is null.
        /// CID becomes the computer id the updater keeps for the location, when there is one.
        /// </summary>
        public IResultsFields safeClone(IEasyIntegrator easyIntegrator, ref string CID)
        {
            // Shallow copy: receiptFields is the same object as the original's.
            var copy = (ResultsFields)MemberwiseClone();
            // Turns nulls into empty strings on the copy only. Signature and Receipt are skipped,
            // so they can stay null.
            copy.ForEachText(text => text ?? string.Empty);
            var maskedAccount = copy.MaskedAccount;
            // A property cannot be passed by ref, so the value goes through a local and is written
            // back.
            StaticMethods.SmartMask(ref maskedAccount);
            copy.MaskedAccount = maskedAccount;

            // Reads the original's LocationID and falls back to the configured location when it is
            // blank.
            var locationId = string.IsNullOrWhiteSpace(LocationID) ? easyIntegrator.ConfigFields?.LocationId : LocationID;
            var computerId = string.IsNullOrWhiteSpace(locationId) ? null : easyIntegrator.GetComputerId(locationId);
            if (!string.IsNullOrWhiteSpace(computerId))
            {
                // When no computer id is found, CID keeps whatever value the caller passed in.
                CID = computerId;
            }
            return copy;
        }

        /// <summary>
        /// Cuts every text but the signature and the receipt to the length the log takes.
        /// </summary>
        public void ValidateLength()
        {
            ForEachText(text =>
            {
                // Validatestring works on the ref local, and returning it lets ForEachText write
                // the shortened value back.
                StaticMethods.Validatestring(ref text, MaxFieldLength);
                return text;
            });
        }

        private void ForEachText(Func<string, string> change)
        {
            // GetType() also picks up string properties of a subclass. Properties that are not
            // strings, such as receiptFields, are never touched.
            foreach (var property in GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.Name != nameof(Signature) && p.Name != nameof(Receipt)))
            {
                // Each matching property needs a public getter and setter.
                property.SetValue(this, change((string)property.GetValue(this)));
            }
        }
    }
}
