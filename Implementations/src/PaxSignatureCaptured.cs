/*
 * SignatureCaptured message extended with the sender, test mode, device and transaction
 * identifiers, transaction fields and the device serial number.
 */
namespace Implementations
{
    using System;

    using ZalraVex.Interface;

    using Messaging.Messages;

    public class PaxSignatureCaptured : SignatureCaptured
    {
        public string From { get; set; }

        public bool IsTestMode { get; set; }

        public Guid DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public ITransFields TransFields { get; set; }

        public string SerialNumber { get; set; }
    }
}
