/*
 * The MT30S signature pad as the controller's device. Its one capability is the signature: a
 * request and a transaction both read the pad's signature at IpAddress:TcpPort through
 * PaxTcpCommunication.GetSignature and report it as PaxSignatureCaptured, the point text Base64
 * encoded behind Utilities.MT30PRESIG. A cancel or abort for the device closes the connection.
 * Reboot, DisplayText and ShowForm are not things a signature pad does: they say so in
 * ResultsFields.ResultMessage and return false.
 */
using System;
using System.Net.Sockets;
using System.Text;
using HardwareLibrary;
using Implementations;
using Messaging;
using Messaging.Messages;

namespace ZalraVex.Mt30S
{
    public class Mt30S : IRemoteDevice
    {
        private readonly Device _device;
        private readonly string _from;
        private readonly EasyIntegrator _ei;
        private readonly CancellablePaxTcpCommunication _communication = new CancellablePaxTcpCommunication();

        public Mt30S(Device device, string from, EasyIntegrator ei)
        {
            _device = device;
            _from = from;
            _ei = ei;
            DeviceId = device.Id;
        }

        public string DeviceName => Resource.DeviceName;

        public string UniqueTransId { get; set; }

        public Guid TransactionId { get; set; }

        public Guid DeviceId { get; set; }

        public bool IsActive()
        {
            return CheckConnection();
        }

        /// <summary>
        /// True when the pad accepts a connection on its port.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(_device.IpAddress, int.Parse(_device.TcpPort));
                }
                MessageBus.Send(new LogMessage { Text = string.Format(Resource.MT30Available, _device.TcpPort) });
                return true;
            }
            catch (Exception)
            {
                MessageBus.Send(new LogMessage { Text = string.Format(Resource.MT30Unavailable, _device.TcpPort) });
                return false;
            }
        }

        public void Online()
        {
            _ei.TheDevice = this;
        }

        public void RequestSignature()
        {
            MessageBus.Receive<DeviceSoftwareCancel>(this, msg =>
            {
                if (msg.DeviceFriendlyName == _device.DeviceName)
                    _communication.Cancel();
            });
            MessageBus.Receive<DeviceAbortCurrent>(this, msg =>
            {
                if (msg.DeviceName == _device.DeviceName)
                    _communication.Cancel();
            });

            string points;
            try
            {
                points = _communication.GetSignature(_device.IpAddress, _device.TcpPort);
            }
            finally
            {
                MessageBus.UnRegister<DeviceSoftwareCancel>(this);
                MessageBus.UnRegister<DeviceAbortCurrent>(this);
            }

            MessageBus.Send(new PaxSignatureCaptured
            {
                From = _from,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                TransactionId = TransactionId,
                UniqueTransId = UniqueTransId,
                IsTestMode = _ei.CommunicationFields?.TranslogTest ?? false,
                TransFields = _ei.TransFields,
                Signature = string.IsNullOrEmpty(points) ? string.Empty : Utilities.MT30PRESIG + Convert.ToBase64String(Encoding.UTF8.GetBytes(points)),
            });
        }

        /// <summary>
        /// The pad takes no payment: a transaction collects the customer's signature.
        /// </summary>
        public void DoTransaction(TransactionDetails origTransDetails)
        {
            RequestSignature();
        }

        public bool Reboot()
        {
            return Cannot("reboot");
        }

        public bool DisplayText(string text)
        {
            return Cannot("display text");
        }

        /// <summary>
        /// The form stays unanswered (Result 0).
        /// </summary>
        public void ShowForm()
        {
            Cannot("show a form");
        }

        private bool Cannot(string what)
        {
            _ei.ResultsFields.ResultMessage = string.Format("The {0} signature pad cannot {1}.", Resource.DeviceName, what);
            return false;
        }
    }
}
