/*
 * Plain data carrier for one requested transaction, with no behaviour of its own. It holds the
 * type, amount and test-mode flag; card and billing details; UniqueTransRef, OriginalTransRef and
 * TransactionRef; VoiceAuthCode, display text, message and cashier; FormFields; the API version;
 * and the Level2 customer, order and tax values. TransactionRequest carries it as Data.
 */
namespace Implementations
{
    public class Transaction
    {
        public string From { get; set; }

        public bool IsTestMode { get; set; }

        public string TransactionType { get; set; }

        public decimal Amount { get; set; }

        public string AccountNumber { get; set; }

        public string ExpDate { get; set; }

        public string CVV { get; set; }

        public string BillingName { get; set; }

        public string Street { get; set; }

        public string Zip { get; set; }

        public string DeviceName { get; set; }

        public string UniqueTransRef { get; set; }

        public string OriginalTransRef { get; set; }

        public string VoiceAuthCode { get; set; }

        public string DisplayText { get; set; }

        public string Message { get; set; }

        public string TransactionRef { get; set; }

        public string Cashier { get; set; }

        public FormFields FormFields { get; set; }

        public string ApiVersion { get; set; }

        public string Level2CustomerCode { get; set; }

        public string Level2OrderNumber { get; set; }

        public decimal Level2Tax { get; set; }
    }
}
