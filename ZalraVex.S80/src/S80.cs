/*
 * The PAX S80 payment terminal as the controller's device. Each request is one command to the
 * terminal at IpAddress:TcpPort through PaxTcpCommunication.SendCommand (the framing the MT30S pad
 * uses too); each command is "code, version, fields" and each reply "code, version, response code
 * (000000 is success), result text, fields":
 *   A00 initialize -> serial number     A02 get variables -> values   A04 set variables
 *   A06 dialog: title, message, 4 buttons -> number of the button pressed
 *   A08 signature (GetSignature)        A10 show text                 A26 reboot
 *   T00 credit / T02 debit: trans type (01 sale, 02 return, 06 add tip, 16 void, 32 save card),
 *       amount and tip in cents, ECR ref, original ref num, token, zip, street, CVV
 *       -> host message, auth code, ref num, approved amount in cents, card type, last digits,
 *          AVS, CVV result, timestamp, batch number, ECR ref, ExtData
 *   B00 batch close -> host message, batch number, credit count and amount, debit count and amount
 *   R00 report of the transaction with an ECR ref -> laid out like T00's reply
 * Transactions and recoveries are reported as PaxResponse, signatures as PaxSignatureCaptured.
 * While a command is out, a DeviceSoftwareCancel or DeviceAbortCurrent for this device closes its
 * connection, which stops the request on the terminal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HardwareLibrary;
using Implementations;
using Messaging;
using Messaging.Messages;
using ZalraVex.Interface;
using ZalraVex.Mt30S;

namespace ZalraVex.S80
{
    public class S80 : IPax
    {
        private const string Version = "1.37";
        private const string Ok = "000000";

        private readonly Device _device;
        private readonly string _from;
        private readonly EasyIntegrator _ei;
        private readonly CancellablePaxTcpCommunication _communication = new CancellablePaxTcpCommunication();
        private volatile bool _cancelled;
        private string _serialNumber;

        public S80(Device device, string from, EasyIntegrator ei)
        {
            _device = device;
            _from = from;
            _ei = ei;
            DeviceId = device.Id;
        }

        public string DeviceName => _device.DeviceName;

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public Guid DeviceId { get; set; }

        public string OriginalTransRef { get; set; }

        public bool IsActive()
        {
            return CheckConnection();
        }

        /// <summary>
        /// True when the terminal answers its initialize; keeps the serial number it gives.
        /// </summary>
        public bool CheckConnection()
        {
            string[] reply = Send("A00", Version);
            if (!Succeeded(reply))
                return false;

            _serialNumber = Field(reply, 4);
            if (_ei.SerialNumberDeviceInfo != null)
                _ei.SerialNumberDeviceInfo.SerialNumber = _serialNumber;
            return true;
        }

        public void Online()
        {
            _ei.TheDevice = this;
        }

        public void DoTransaction(TransactionDetails origTransDetails)
        {
            string transType = _ei.TransFields.TransType;
            if ("CloseBatch".Equals(transType, StringComparison.OrdinalIgnoreCase) || "AutoCloseBatch".Equals(transType, StringComparison.OrdinalIgnoreCase))
            {
                CloseBatch();
                return;
            }

            string typeCode = TransTypeCode(transType);
            if (typeCode == null)
            {
                Report(Failure("UNSUPPORTED", string.Format("The S80 does not run {0} transactions.", transType)));
                return;
            }

            string ecrRef = string.IsNullOrWhiteSpace(UniqueTransId) ? TransactionId.ToString("N") : UniqueTransId;
            string refNum, token;
            ParseReference(origTransDetails?.UniqueTransId ?? _ei.TransFields.UniqueTransRef, out refNum, out token);

            if (_ei.ConfigFields?.UseTransactionRecovery == true)
            {
                // The order DeviceManagerService.RecoverLastTransaction reads.
                File.WriteAllText(Resource.LastTransactionFilePath, string.Join(",", _from, DeviceName, transType, ecrRef, UniqueTransId, TransactionId, _ei.TransFields.OriginalUniqueTransRef));
            }

            bool addTip = Trans.isAddTip(transType);
            decimal amount = addTip || typeCode == "16" || typeCode == "32" ? 0 : _ei.TransFields.AmountTotal;
            decimal tip = addTip ? _ei.TransFields.AmountTotal : _ei.TransFields.AmountTip;
            string[] reply = Send(Trans.isDebit(transType) ? "T02" : "T00", Version, typeCode, Cents(amount), Cents(tip), ecrRef, refNum, token,
                _ei.TransFields.BillingZip ?? string.Empty, _ei.TransFields.BillingStreetAddress ?? string.Empty, _ei.TransFields.CVVNumber ?? string.Empty);

            PaxResponse response = reply.Length > 3 ? FromReply(reply) : Failure();
            response.IsTokenTransaction = token != string.Empty;
            response.TokenSaved = typeCode == "32" && Succeeded(reply) && !string.IsNullOrEmpty(ExtData.ParseExtData(response.ExtData).Token);
            response.OriginalTransactionMaskedAccount = origTransDetails?.MaskedAccount;
            if (Succeeded(reply) && _device.RequestSignature && Trans.IsSale(transType))
                response.Signature = Signature();
            Report(response);
        }

        /// <summary>
        /// Asks the terminal for the transaction with this ECR reference and reports it again.
        /// </summary>
        public void RecoverTransaction(string ecrRefNum)
        {
            string[] reply = Send("R00", Version, ecrRefNum ?? string.Empty);
            PaxResponse response = reply.Length > 3 ? FromReply(reply) : Failure();
            response.RecoveredTransaction = true;
            Report(response);
        }

        public List<string> GetVar(string varName, string varName1 = null, string varName2 = null, string varName3 = null, string varName4 = null)
        {
            var names = new[] { varName, varName1, varName2, varName3, varName4 }.Where(n => n != null);
            string[] reply = Send(new[] { "A02", Version }.Concat(names).ToArray());
            return Succeeded(reply) ? reply.Skip(4).ToList() : new List<string>();
        }

        public bool SetVar(string varName, string varValue, string varName1 = null, string varValue1 = null, string varName2 = null, string varValue2 = null, string varName3 = null, string varValue3 = null, string varName4 = null, string varValue4 = null)
        {
            return Succeeded(Send("A04", Version, varName, varValue, varName1 ?? string.Empty, varValue1 ?? string.Empty, varName2 ?? string.Empty, varValue2 ?? string.Empty,
                varName3 ?? string.Empty, varValue3 ?? string.Empty, varName4 ?? string.Empty, varValue4 ?? string.Empty));
        }

        public bool Reboot()
        {
            return Succeeded(Send("A26", Version));
        }

        public bool DisplayText(string text)
        {
            return Succeeded(Send("A10", Version, text ?? string.Empty));
        }

        /// <summary>
        /// Shows the form's title, message and buttons; the button pressed goes to FormFields.Result.
        /// </summary>
        public void ShowForm()
        {
            IFormFields form = _ei.FormFields;
            if (form == null)
            {
                _ei.ResultsFields.ResultMessage = "No form to show.";
                return;
            }

            string[] reply = Send("A06", Version, form.Title ?? string.Empty, form.Message ?? string.Empty, form.Button1Text ?? string.Empty,
                form.Button2Text ?? string.Empty, form.Button3Text ?? string.Empty, form.Button4Text ?? string.Empty);
            if (Succeeded(reply))
                form.Result = int.Parse(Field(reply, 4));
        }

        public void RequestSignature()
        {
            MessageBus.Send(new PaxSignatureCaptured
            {
                From = _from,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                TransactionId = TransactionId,
                UniqueTransId = UniqueTransId,
                IsTestMode = _ei.CommunicationFields?.TranslogTest ?? false,
                TransFields = _ei.TransFields,
                SerialNumber = _serialNumber,
                Signature = Signature(),
            });
        }

        private void CloseBatch()
        {
            string[] reply = Send("B00", Version);
            PaxResponse response = reply.Length > 3 ? FromReply(reply) : Failure();
            if (_ei.CloseBatchFields == null)
                _ei.CloseBatchFields = new CloseBatchFields();

            ICloseBatchFields batch = _ei.CloseBatchFields;
            batch.CreditResultMessage = batch.DebitResultMessage = response.Message;
            if (Succeeded(reply))
            {
                response.DeviceBatchNumber = Field(reply, 5);
                batch.CreditCount = int.Parse(Field(reply, 6));
                batch.CreditSettled = decimal.Parse(Field(reply, 7)) / 100;
                batch.DebitCount = int.Parse(Field(reply, 8));
                batch.DebitSettled = decimal.Parse(Field(reply, 9)) / 100;
                response.Timestamp = Field(reply, 10);
            }
            Report(response);
        }

        /// <summary>
        /// The PaxResponse of a transaction reply (T01, T03, R01); a reply without the transaction's
        /// fields (B01, NOT FOUND) leaves them empty.
        /// </summary>
        private PaxResponse FromReply(string[] reply)
        {
            bool transaction = reply[0] != "B01" && reply.Length > 15;
            var response = new PaxResponse
            {
                ResultTxt = Field(reply, 3),
                Message = Field(reply, 4),
            };
            if (transaction)
            {
                response.AuthCode = Field(reply, 5);
                response.RefNum = Field(reply, 6);
                response.ApprovedAmount = Field(reply, 7);
                response.CardType = Field(reply, 8);
                response.BogusAccountNum = Field(reply, 9);
                response.AvsResponse = Field(reply, 10);
                response.CvResponse = Field(reply, 11);
                response.Timestamp = Field(reply, 12);
                response.DeviceBatchNumber = Field(reply, 13);
                response.ExtData = Field(reply, 15);
            }
            return response;
        }

        /// <summary>
        /// A request that got no reply: cancelled, or the terminal could not be reached.
        /// </summary>
        private PaxResponse Failure(string resultText = null, string message = null)
        {
            if (resultText == null)
            {
                resultText = _cancelled ? "CANCELLED" : "NO REPLY";
                message = _cancelled ? "Transaction cancelled." : string.Format("No reply from the S80 at {0}:{1}.", _device.IpAddress, _device.TcpPort);
            }
            _ei.ResultsFields.ResultMessage = message;
            return new PaxResponse { ResultTxt = resultText, Message = message };
        }

        private void Report(PaxResponse response)
        {
            response.From = _from;
            response.DeviceId = DeviceId;
            response.DeviceName = DeviceName;
            response.TransactionId = TransactionId;
            response.UniqueTransId = UniqueTransId;
            response.TransFields = _ei.TransFields;
            response.IsTestMode = _ei.CommunicationFields?.TranslogTest ?? false;
            response.SerialNumber = _serialNumber;
            response.OriginalTransRef = OriginalTransRef ?? _ei.TransFields.OriginalUniqueTransRef;
            MessageBus.Send(response);
        }

        /// <summary>
        /// The terminal's signature in the MT30 form, empty when it has none.
        /// </summary>
        private string Signature()
        {
            string points = Working(() => _communication.GetSignature(_device.IpAddress, _device.TcpPort));
            return string.IsNullOrEmpty(points) ? string.Empty : Utilities.MT30PRESIG + Convert.ToBase64String(Encoding.UTF8.GetBytes(points));
        }

        private string[] Send(params string[] fields)
        {
            string[] reply = Working(() => _communication.SendCommand(_device.IpAddress, _device.TcpPort, fields));
            if (!Succeeded(reply) && reply.Length > 3)
                _ei.ResultsFields.ResultMessage = Field(reply, 3);
            else if (reply.Length == 0)
                _ei.ResultsFields.ResultMessage = _cancelled ? "Request cancelled." : string.Format("No reply from the S80 at {0}:{1}.", _device.IpAddress, _device.TcpPort);
            return reply;
        }

        /// <summary>
        /// Runs one request on the terminal, listening meanwhile for a cancel or abort of this device.
        /// </summary>
        private T Working<T>(Func<T> request)
        {
            _cancelled = false;
            return DeviceCancel.While(this, Cancel, request);
        }

        private void Cancel()
        {
            _cancelled = true;
            _communication.Cancel();
            MessageBus.Send(new LogMessage { Text = string.Format("S80 {0}: request cancelled.", DeviceName) });
        }

        private static bool Succeeded(string[] reply)
        {
            return reply.Length > 3 && reply[2] == Ok;
        }

        private static string Field(string[] reply, int index)
        {
            return index < reply.Length ? reply[index] : string.Empty;
        }

        private static string Cents(decimal amount)
        {
            return ((long)Math.Round(amount * 100)).ToString();
        }

        private static string TransTypeCode(string transType)
        {
            switch (transType)
            {
                case "CreditSale":
                case "DebitSale":
                    return "01";
                case "CreditReturn":
                case "DebitReturn":
                    return "02";
                case "CreditAddTip":
                    return "06";
                case "Void":
                    return "16";
                case "CreditSaveCard":
                    return "32";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A reference of a former S80 transaction is its ref num, or PAX_refnum|TA_token when the
        /// terminal gave a token with it.
        /// </summary>
        private static void ParseReference(string reference, out string refNum, out string token)
        {
            refNum = reference ?? string.Empty;
            token = string.Empty;
            if (!refNum.StartsWith("PAX_"))
                return;

            string[] parts = refNum.Split('|');
            refNum = parts[0].Substring("PAX_".Length);
            if (parts.Length > 1 && parts[1].StartsWith("TA_"))
                token = parts[1].Substring("TA_".Length);
        }
    }
}
