/*
 * Mp200 payment response extended with sender, device identity, transaction identifiers, the
 * device serial number and the original transaction reference.
 */
namespace Implementations
{
    using System;

    using Messaging.Messages;

    public class Mp200Response : Mp200PaymentResponse
    {
        public string From { get; set; }

        public Guid DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public string SerialNumber { get; set; }

        public string OriginalTransRef { get; set; }
    }
}
