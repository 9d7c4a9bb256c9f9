/*
 * Envelope pairing an action, location and device name with a Transaction payload.
 */
namespace Implementations
{
    public class TransactionRequest
    {
        public string Action { get; set; }

        public string LocationId { get; set; }

        public string DeviceName { get; set; }

        public Transaction Data { get; set; }
    }
}
