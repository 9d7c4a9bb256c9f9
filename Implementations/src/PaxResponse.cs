/*
 * PosLink payment response extended with the sender, device and transaction identifiers, test
 * mode, batch number and details of the original transaction.
 */
namespace Implementations
{
    using System;

    using ZalraVex.Interface;

    using Messaging.Messages;

    public class PaxResponse : PosLinkPaymentResponse
    {
        public string From { get; set; }

        public bool IsTestMode { get; set; }

        public Guid DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string DeviceBatchNumber { get; set; }

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        /// <summary>
        /// Carries the integrator's transaction fields together with the device response.
        /// </summary>
        public ITransFields TransFields { get; set; }

        public string OriginalTransactionBillingName { get; set; }

        public string OriginalTransactionMaskedAccount { get; set; }

        /// <summary>
        /// Token and recovery flags are plain settable booleans with no logic attached here.
        /// </summary>
        public bool IsTokenTransaction { get; set; }

        public bool TokenSaved { get; set; }

        public string SerialNumber { get; set; }

        public string OriginalTransRef { get; set; }

        public bool RecoveredTransaction { get; set; }
    }
}
