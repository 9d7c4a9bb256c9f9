/*
 * A fake device that always reports itself connected and active. Online makes it the integrator's
 * current device. DoTransaction builds a TransactionTestCase from the integrator's TransFields and
 * sends the outcome on the bus. Fill stamps every outgoing message with routing ids, test mode and
 * cashier fields. TransFields must be set before DoTransaction or RequestSignature, and
 * ResultsFields before any unsupported operation.
 */
namespace Implementations
{
    using System;
    using HardwareLibrary;
    using Messaging;

    /// <summary>
    /// The built-in emulator device: it speaks to nothing; TransactionTestCase gives each result,
    /// reported as EmulatorResponse, and a signature request answers with the test case's sample
    /// signature as EmulatorSignatureCaptured. It has no screen and cannot reboot.
    /// </summary>
    public class Emulator : IRemoteDevice
    {
        private readonly Device _device;
        private readonly string _from;
        private readonly EasyIntegrator _ei;

        public Emulator(Device device, string from, EasyIntegrator ei)
        {
            _device = device;
            _from = from;
            _ei = ei;
            // Requires a non-null device. DeviceFinder only builds an Emulator after reading a
            // non-null device's type.
            DeviceId = device.Id;
        }

        public string DeviceName => _device.DeviceName;

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public Guid DeviceId { get; set; }

        public bool IsActive()
        {
            return true;
        }

        public bool CheckConnection()
        {
            return true;
        }

        public void Online()
        {
            // This assignment is the whole of going online for the emulator.
            _ei.TheDevice = this;
        }

        public void DoTransaction(TransactionDetails origTransDetails)
        {
            var testCase = new TransactionTestCase
            {
                TransactionType = _ei.TransFields.TransType,
                UniqueTransRef = _ei.TransFields.UniqueTransRef,
                AmountTotal = _ei.TransFields.AmountTotal,
                GetToken = _device.UseTransArmor
            };
            // Nothing comes back to the caller and nothing throws here. AutoCloseBatchService
            // therefore counts a close batch as taken whenever this returns, and the result
            // reaches others only through EmulatorResponse.
            MessageBus.Send(Fill(new EmulatorResponse { Results = testCase.GetResult(_device.RequestSignature) }));
        }

        public void RequestSignature()
        {
            MessageBus.Send(Fill(new EmulatorSignatureCaptured { Signature = TransactionTestCase.Signature }));
        }

        public bool Reboot()
        {
            return Cannot("reboot");
        }

        public bool DisplayText(string text)
        {
            return Cannot("display text");
        }

        public void ShowForm()
        {
            Cannot("show a form");
        }

        private bool Cannot(string what)
        {
            // Unsupported operations leave their reason in ResultMessage, which needs
            // ResultsFields to be set.
            _ei.ResultsFields.ResultMessage = string.Format("The emulator cannot {0}.", what);
            return false;
        }

        private T Fill<T>(T message) where T : EmulatorFields
        {
            message.From = _from;
            message.DeviceId = DeviceId;
            message.DeviceName = DeviceName;
            message.TransactionId = TransactionId;
            message.UniqueTransId = UniqueTransId;
            // Test mode is false when the integrator has no communication fields.
            message.IsTestMode = _ei.CommunicationFields?.TranslogTest ?? false;
            message.Cashier = _ei.TransFields.Cashier;
            message.TransactionReference = _ei.TransFields.TransactionReference;
            return message;
        }
    }
}
