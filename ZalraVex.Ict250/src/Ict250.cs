/*
 * Drives an Ingenico iCT250 payment terminal at the device's IpAddress and TcpPort, one framed
 * request per connection (IngenicoTcpCommunication). Sale, return and void are reported on the
 * MessageBus as IngenicoPaymentResponse, filled from the terminal's reply; while one runs, a
 * DeviceSoftwareCancel or DeviceAbortCurrent for this device sends CANCEL to the terminal. What
 * the terminal cannot do (forms, a signature on request, other transaction types) is said in
 * ResultsFields.ResultMessage and reported as failed.
 */
using System;
using System.Globalization;
using HardwareLibrary;
using Implementations;
using Messaging;
using Messaging.Messages;
using ZalraVex.Interface;

namespace ZalraVex.Ict250
{
    /// <summary>
    /// Ingenico iCT250 payment terminal on TCP.
    /// </summary>
    public class Ict250 : IRemoteDevice
    {
        /// <summary>
        /// A payment waits for the customer at the terminal; everything else answers at once.
        /// </summary>
        private const int PaymentReplySeconds = 120;
        private const int ReplySeconds = 10;
        private const string NoConnection = "Could not connect to the ICT250 terminal.";

        private readonly Device _device;
        private readonly string _from;
        private readonly EasyIntegrator _ei;
        private readonly IngenicoTcpCommunication _terminal;
        private string _serialNumber = string.Empty;

        public Ict250(Device device, string from, EasyIntegrator ei)
        {
            _device = device;
            _from = from;
            _ei = ei;
            DeviceId = device.Id;
            _terminal = new IngenicoTcpCommunication(device.IpAddress, device.TcpPort);
        }

        public string DeviceName => _device.DeviceName;

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public Guid DeviceId { get; set; }

        /// <summary>
        /// The terminal answers its status request.
        /// </summary>
        public bool CheckConnection()
        {
            return Status() != null;
        }

        /// <summary>
        /// The terminal answers and is not busy with another request.
        /// </summary>
        public bool IsActive()
        {
            string[] reply = Status();
            if (reply == null || Field(reply, 2) == "READY")
            {
                return reply != null;
            }
            _ei.ResultsFields.ResultMessage = $"The ICT250 terminal is {Field(reply, 2)}.";
            return false;
        }

        /// <summary>
        /// Each request opens its own connection: online, the terminal is the integrator's device.
        /// </summary>
        public void Online()
        {
            _ei.TheDevice = this;
        }

        public void RequestSignature()
        {
            _ei.ResultsFields.ResultMessage = "The ICT250 cannot capture a signature on request.";
            MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
        }

        public bool Reboot()
        {
            return Ask("REBOOT");
        }

        public bool DisplayText(string text)
        {
            return Ask("DISPLAY", text ?? string.Empty);
        }

        public void ShowForm()
        {
            _ei.ResultsFields.ResultMessage = "The ICT250 cannot show a form.";
            if (_ei.FormFields != null)
            {
                _ei.FormFields.Result = 0;
            }
        }

        /// <summary>
        /// Runs a sale, return or void on the terminal and sends its IngenicoPaymentResponse.
        /// </summary>
        /// <param name="origTransDetails">The original transaction of a void (its UniqueTransId is ICT + invoice)</param>
        public void DoTransaction(TransactionDetails origTransDetails)
        {
            ITransFields fields = _ei.TransFields;
            string[] request;
            if (Trans.IsSale(fields.TransType))
            {
                request = new[] { "SALE", Cents(fields.AmountTotal), Cents(fields.AmountTip), UniqueTransId ?? string.Empty };
            }
            else if (fields.TransType == "CreditReturn")
            {
                request = new[] { "RETURN", Cents(fields.AmountTotal), Cents(fields.AmountTip), UniqueTransId ?? string.Empty };
            }
            else if (fields.TransType == "Void")
            {
                string original = string.IsNullOrWhiteSpace(origTransDetails?.UniqueTransId) ? fields.OriginalUniqueTransRef ?? string.Empty : origTransDetails.UniqueTransId;
                request = new[] { "VOID", original.StartsWith("ICT") ? original.Substring(3) : original, UniqueTransId ?? string.Empty };
            }
            else
            {
                _ei.ResultsFields.ResultMessage = $"The ICT250 does not support {fields.TransType}.";
                MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
                return;
            }

            string[] reply = DeviceCancel.While(this, Cancel, () => _terminal.Send(PaymentReplySeconds, request));

            if (reply == null)
            {
                _ei.ResultsFields.ResultMessage = "No reply from the ICT250 terminal.";
                MessageBus.Send(NewResponse(_ei.ResultsFields.ResultMessage));
                return;
            }

            IngenicoPaymentResponse response = NewResponse(Field(reply, 2));
            response.ResponseCode = Field(reply, 1);
            response.ApprovalCode = Field(reply, 3);
            response.CardIssuerCode = Field(reply, 4);
            response.CardAccount = Field(reply, 5);
            response.TotalAmount = Field(reply, 6);
            response.InvoiceNumber = Field(reply, 7);
            response.MerchantId = Field(reply, 8);
            response.BatchNumber = Field(reply, 9);
            response.TransactionDate = Field(reply, 10);
            response.TransactionTime = Field(reply, 11);
            response.Receipt = Field(reply, 12);
            _ei.ResultsFields.ResultMessage = response.ResponseMessage;
            MessageBus.Send(response);
        }

        /// <summary>
        /// Asks the terminal's status and keeps its serial number for the results; null when it does not answer.
        /// </summary>
        private string[] Status()
        {
            string[] reply = _terminal.Send(ReplySeconds, "STATUS");
            if (reply == null)
            {
                _ei.ResultsFields.ResultMessage = NoConnection;
                return null;
            }
            _serialNumber = Field(reply, 3);
            return reply;
        }

        /// <summary>
        /// Stops the terminal's current request; the request itself then answers as cancelled.
        /// </summary>
        private void Cancel()
        {
            string[] reply = _terminal.Send(ReplySeconds, "CANCEL");
            MessageBus.Send(new LogMessage { Text = $"ICT250 {DeviceName} cancel: {(reply == null ? NoConnection : Field(reply, 2))}" });
        }

        /// <summary>
        /// Sends a request that the terminal answers at once; true when it answers 00.
        /// </summary>
        private bool Ask(params string[] request)
        {
            string[] reply = _terminal.Send(ReplySeconds, request);
            _ei.ResultsFields.ResultMessage = reply == null ? NoConnection : Field(reply, 2);
            return Field(reply, 1) == "00";
        }

        private IngenicoPaymentResponse NewResponse(string message)
        {
            return new IngenicoPaymentResponse
            {
                From = _from,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                TransactionId = TransactionId,
                UniqueTransId = UniqueTransId,
                SerialNumber = _serialNumber,
                ResponseMessage = message,
            };
        }

        private static string Cents(decimal amount)
        {
            return decimal.Round(amount * 100, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Field(string[] fields, int index)
        {
            return fields != null && index < fields.Length ? fields[index] : string.Empty;
        }
    }
}
