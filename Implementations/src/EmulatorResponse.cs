/*
 * Message types for emulator results: shared transaction and device fields, plus a response that
 * carries the emulated results.
 */
namespace Implementations
{
    using System;

    public class EmulatorFields: GalaSoft.MvvmLight.Messaging.MessageBase
    {
        public string Cashier { get; set; }

        public string TransactionReference { get; set; }

        public bool IsTestMode { get; set; }

        public string From { get; set; }

        public Guid DeviceId { get; set; }

        public string DeviceName { get; set; }

        public Guid TransactionId { get; set; }

        public string UniqueTransId { get; set; }
    }

    public class EmulatorResponse : EmulatorFields
    {        
        public EmulatorResponse()
        {
            // Defaults the device name to "Emulator"; a caller may overwrite it afterwards.
            DeviceName = "Emulator";
        }

        /// <summary>
        /// EmulatorResults.GetResultsFields converts these into a ResultsFields.
        /// </summary>
        public EmulatorResults Results { get; set; }
    }
}
