/*
 * Holds a request's fields. safeClone makes a shallow copy that masks the account and blanks the
 * CVV, and leaves the original unchanged. The constructor ignores its integrator.
 */
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// What a request asks for.
    /// </summary>
    public class TransFields : ITransFields
    {
        public TransFields(IEasyIntegrator easyIntegrator)
        {
        }

        public string TransType { get; set; }
        public decimal AmountTotal { get; set; }
        public decimal AmountTip { get; set; }
        public string UniqueTransRef { get; set; }
        public string OriginalUniqueTransRef { get; set; }
        public string AccountData { get; set; }
        public string AccountExpirationDate { get; set; }
        public string CVVNumber { get; set; }
        public string BillingName { get; set; }
        public string BillingStreetAddress { get; set; }
        public string BillingZip { get; set; }
        public string ApprovalNumber { get; set; }
        public string TransactionReference { get; set; }
        public string Cashier { get; set; }
        public string text { get; set; }
        public bool AllowPartialApprovals { get; set; }
        public string ReportName { get; set; }
        public string Format { get; set; }
        public string fromDate { get; set; }
        public string toDate { get; set; }
        public string Level2CustomerCode { get; set; }
        public string Level2OrderNumber { get; set; }
        public decimal Level2Tax { get; set; }

        /// <summary>
        /// A copy that may leave the machine: the account shows its last four digits only and the
        /// CVV is dropped.
        /// </summary>
        public ITransFields safeClone(IEasyIntegrator easyIntegrator)
        {
            var copy = (TransFields)MemberwiseClone();
            // An account of four characters or fewer is copied unchanged, for example "1234".
            if (!string.IsNullOrEmpty(AccountData) && AccountData.Length > 4)
            {
                // "4111111111111111" (16 characters) becomes twelve asterisks followed by "1111".
                copy.AccountData = new string('*', AccountData.Length - 4) + AccountData.Substring(AccountData.Length - 4);
            }
            // Set to an empty string rather than null.
            copy.CVVNumber = string.Empty;
            return copy;
        }
    }
}
