/*
 * Holds emulated transaction results and converts them into a ResultsFields through
 * GetResultsFields. The class implements IResultsFields, but only its properties and that
 * conversion are usable; its other interface methods throw NotSupportedException. The conversion
 * copies most properties unchanged, turns blank AVS and CVV codes into empty strings, and
 * substitutes fixed values for entry method, batch numbers and receipt.
 */
namespace Implementations
{
    using System;

    using ZalraVex.Interface;
    using HardwareLibrary;
    using System.Xml;

    public class EmulatorResults : IResultsFields
    {
        /// <summary>
        /// Builds a new ResultsFields bound to the given integrator and copies this instance's
        /// values across. It also writes back to this instance: a null or whitespace
        /// AVSResponseCode or CVVResponseCode becomes an empty string before copying, so calling it
        /// changes the emulator results themselves.
        /// </summary>
        public ResultsFields GetResultsFields(IEasyIntegrator easyIntegrator)
        {
            // Whitespace such as "   " counts as blank and is stored back as "", which is what
            // gets copied.
            if (string.IsNullOrWhiteSpace(AVSResponseCode))
            {
                AVSResponseCode = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(CVVResponseCode))
            {
                CVVResponseCode = string.Empty;
            }

            // Most values come straight from this instance, but AccountEntryMethod is always
            // "Keyed", BatchNumber and DeviceBatchNumber are always "99", and Receipt is always
            // empty, whatever this instance holds. Properties not listed, such as MerchantId,
            // AccountHash, Route, TokenSaved, DuplicateTransaction, RecoveredTransaction,
            // CancelPressed and DeviceIPAddress, are not carried over.
            var resultsFields = new ResultsFields(easyIntegrator)
            {
                AmountProcessed = this.AmountProcessed,
                ResultStatus = this.ResultStatus,
                ResultMessage = this.ResultMessage,
                TransactionType = this.TransactionType,
                BillingName = this.BillingName,
                Signature = this.Signature,
                UniqueTransID = this.UniqueTransID,
                AmountBalance = this.AmountBalance,
                CVMCode = this.CVMCode,
                ApprovalNumberResult = this.ApprovalNumberResult,
                AVSResponseCode = this.AVSResponseCode,
                AVSResponseText = this.AVSResponseText,
                CVVResponseCode = this.CVVResponseCode,
                CVVResponseText = this.CVVResponseText,
                AmountTipped = this.AmountTipped,
                AID = this.AID,
                TVR = this.TVR,
                CardHolderVerificationMethod = this.CardHolderVerificationMethod,
                AccountExpiryDate = this.AccountExpiryDate,
                TSI = this.TSI,
                AccountCardType = this.AccountCardType,
                EMVOfflineData = this.EMVOfflineData,
                Result = this.Result,
                ARC = this.ARC,
                AccountEntryMethod = "Keyed",
                AccountEntryType = this.AccountEntryType,
                AmountBill = this.AmountBill,
                AuthorizationMode = this.AuthorizationMode,
                AmountFee = this.AmountFee,
                BatchNumber = "99",
                CardNickname = this.CardNickname,
                CurrencyIndicator = this.CurrencyIndicator,
                DeviceBatchNumber = "99",
                IAD = this.IAD,
                LocationID = this.LocationID,
                safeMaskedAccount = this.safeMaskedAccount,
                Receipt = string.Empty,
                MaskedAccount = this.MaskedAccount
            };
            resultsFields.AID = this.AID;
            resultsFields.TVR = this.TVR;
            resultsFields.TSI = this.TSI;
            resultsFields.ARC = this.ARC;
            resultsFields.IAD = this.IAD;
            resultsFields.EMVOfflineData = this.EMVOfflineData;
            resultsFields.CardHolderVerificationMethod = this.CardHolderVerificationMethod;

            return resultsFields;
        }

        /// <summary>
        /// Like every IResultsFields method here apart from GetResultsFields, this throws
        /// NotSupportedException on every call.
        /// </summary>
        public void SetEmvFields()
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public IResultsFields clone2(IEasyIntegrator easyIntegrator)
        {
            throw new NotSupportedException();
        }

        public string getLocationID(string key, bool isMID)
        {
            throw new NotSupportedException();
        }

        public void populateGiftResults(string transType, string response)
        {
            throw new NotSupportedException();
        }

        public void setResult(XmlElement elem)
        {
            throw new NotSupportedException();
        }

        public void validatestrings()
        {
            throw new NotSupportedException();
        }

        public void setException(Exception ex)
        {
            throw new NotSupportedException();
        }

        public void setException(string message)
        {
            throw new NotSupportedException();
        }

        public IResultsFields cloneFees(IEasyIntegrator easyIntegrator)
        {
            throw new NotSupportedException();
        }

        public void logIt(ILog log, string fees)
        {
            throw new NotSupportedException();
        }

        public void setAccountEntryMethod()
        {
            throw new NotSupportedException();
        }

        public bool getResult(XmlElement element)
        {
            throw new NotSupportedException();
        }

        public IResultsFields safeClone(IEasyIntegrator easyIntegrator, ref string CID)
        {
            throw new NotSupportedException();
        }

        public void ValidateLength()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copied unchanged into ResultsFields.ResultStatus, together with ResultMessage.
        /// </summary>
        public bool ResultStatus { get; set; }

		public string ResultMessage { get; set; }

		public string TransactionType { get; set; }

		public string ApprovalNumberResult { get; set; }

		public string CardNickname { get; set; }

		/// <summary>
		/// Ignored by GetResultsFields, which sends "99" instead.
		/// </summary>
		public string BatchNumber { get; set; }

		public string BillingName { get; set; }

		/// <summary>
		/// GetResultsFields stores back an empty string here when the code is null or whitespace.
		/// </summary>
		public string AVSResponseCode { get; set; }

		public string AVSResponseText { get; set; }

		/// <summary>
		/// Same blank-to-empty rule as AVSResponseCode.
		/// </summary>
		public string CVVResponseCode { get; set; }

		public string CVVResponseText { get; set; }

		/// <summary>
		/// The amounts are decimals and are copied unchanged.
		/// </summary>
		public decimal AmountBalance { get; set; }

		public decimal AmountBill { get; set; }

		public decimal AmountFee { get; set; }

		public decimal AmountProcessed { get; set; }

		public decimal AmountTipped { get; set; }

		public string AccountCardType { get; set; }

		public string MaskedAccount { get; set; }

		/// <summary>
		/// Ignored by GetResultsFields, which always sends "Keyed".
		/// </summary>
		public string AccountEntryMethod { get; set; }

		public string UniqueTransID { get; set; }

		public string Signature { get; set; }

		/// <summary>
		/// Ignored by GetResultsFields, which sends "99".
		/// </summary>
		public string DeviceBatchNumber { get; set; }

		/// <summary>
		/// Not copied by GetResultsFields.
		/// </summary>
		public IReceiptFields receiptFields { get; set; }

		public string AccountHash { get; set; }

		public string eiVersion { get; set; }

		/// <summary>
		/// Kept as a string and copied without any date parsing.
		/// </summary>
		public string AccountExpiryDate { get; set; }

        public string AccountEntryType { get; set; }

        /// <summary>
        /// Not copied by GetResultsFields; only LocationID goes across.
        /// </summary>
        public string MerchantId { get; set; }

        public string LocationID { get; set; }

        /// <summary>
        /// Copied alongside MaskedAccount; both go across unchanged.
        /// </summary>
        public string safeMaskedAccount { get; set; }

        public string AuthorizationMode { get; set; }

        public string CurrencyIndicator { get; set; }

        /// <summary>
        /// The EMV values AID through EMVOfflineData are copied unchanged.
        /// </summary>
        public string AID { get; set; }

        public string TVR { get; set; }

        public string IAD { get; set; }

        public string TSI { get; set; }

        public string ARC { get; set; }

        public string CardHolderVerificationMethod { get; set; }

        public string EMVOfflineData { get; set; }

        /// <summary>
        /// The clock and time-zone values are not copied by GetResultsFields.
        /// </summary>
        public DateTime ComputerDateTime { get; set; }

        public DateTime TerminalDateTime { get; set; }

        public int ComputerTimeZoneOffset { get; set; }

        public string Route { get; set; }

        /// <summary>
        /// These three flags are not copied by GetResultsFields.
        /// </summary>
        public bool TokenSaved { get; set; }

        public bool DuplicateTransaction { get; set; }

        public bool RecoveredTransaction { get; set; }

        /// <summary>
        /// Copied unchanged into ResultsFields.Result.
        /// </summary>
        public string Result { get; set; }

		public string ACCOUNT_DATA_TRUNCATED { get; private set; }

		public string AMOUNT_BALANCE { get; private set; }

		public string AMOUNT_CASH_BACK { get; private set; }

		public string AMOUNT_FEE { get; private set; }

		public string AMOUNT_BILL { get; private set; }

		public string AVS_RESPONSE_CODE { get; private set; }

		public string AMOUNT_TOTAL { get; private set; }

		public string CVV_RESPONSE_CODE { get; private set; }

		public string REQUEST_ID { get; private set; }

		public string RESPONSE_TEXT { get; private set; }

		public string APPROVAL_NUMBER { get; private set; }

		public string BATCH_ID { get; private set; }

		public string BATCH_NUMBER { get; private set; }

		public string TRANSACTION_CODE { get; private set; }

		public string ACCOUNT_CARD_TYPE { get; private set; }

		public string ACCOUNT_EXPIRATION_DATE { get; private set; }

		public string BILLING_NAME { get; private set; }

		public string RESULT_MESSAGE { get; private set; }

		public string RESULT_STATUS { get; private set; }

		public string MERCHANT_NUMBER { get; private set; }

		public string LOCATIONID { get; private set; }

		/// <summary>
		/// Not copied by GetResultsFields.
		/// </summary>
		public bool CancelPressed { get; set; }

        /// <summary>
        /// Ignored by GetResultsFields, which sends an empty receipt.
        /// </summary>
        public string Receipt { get; set; }

        /// <summary>
        /// An int, copied unchanged into ResultsFields.CVMCode.
        /// </summary>
        public int CVMCode { get; set; }

        /// <summary>
        /// Not copied by GetResultsFields.
        /// </summary>
        public string DeviceIPAddress { get; set; }
	}
}
