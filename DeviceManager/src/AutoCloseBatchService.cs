using System;
using System.Threading;
using HardwareLibrary;
using Implementations;
using Messaging;
using Messaging.Messages;

namespace DeviceManager
{
    /// <summary>
    /// Closes the batch of the location's default device once a day, inside the cloud's window
    /// (BatchStartTime to BatchEndTime, times of day), retrying every BatchRetryInterval minutes
    /// until the device takes it or the window ends. The device reports through
    /// DeviceManagerService's handler, which posts the close-batch results.
    /// </summary>
    public class AutoCloseBatchService : IDisposable
    {
        private readonly string _locationId;
        private readonly object _checking = new object();
        private readonly Timer _timer;
        private DateTime _closedOn;
        private DateTime _nextTry;

        /// <param name="environment">The cloud is ServiceLayer's, already set by the controller.</param>
        public AutoCloseBatchService(AutoCloseBatchSettings settings, string locationId, EasyIntegrator ei, ServiceLayer.Environments? environment)
        {
            Settings = settings;
            _locationId = locationId;
            EasyIntegrator = ei;
            _timer = new Timer(Check, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        public EasyIntegrator EasyIntegrator { get; set; }

        public AutoCloseBatchSettings Settings { get; set; }

        public void Dispose()
        {
            _timer.Dispose();
        }

        private void Check(object state)
        {
            AutoCloseBatchSettings settings = Settings;
            DateTime now = DateTime.Now;
            TimeSpan start = settings?.BatchStartTime.TimeOfDay ?? TimeSpan.Zero, end = settings?.BatchEndTime.TimeOfDay ?? TimeSpan.Zero;
            bool inWindow = start <= end ? now.TimeOfDay >= start && now.TimeOfDay < end : now.TimeOfDay >= start || now.TimeOfDay < end;
            if (settings?.CloseBatchActive != true || !inWindow || _closedOn == now.Date || now < _nextTry || !Monitor.TryEnter(_checking))
            {
                return;
            }

            try
            {
                _nextTry = now.AddMinutes(settings.BatchRetryInterval);
                if (CloseBatch())
                {
                    _closedOn = now.Date;
                }
            }
            finally
            {
                Monitor.Exit(_checking);
            }
        }

        /// <returns>True when the default device took the close batch.</returns>
        private bool CloseBatch()
        {
            EasyIntegrator ei = EasyIntegrator;
            Device device = new ServiceLayer { TestMode = ei.CommunicationFields.TranslogTest }.GetConfiguration(_locationId)?.DefaultDevice;
            IRemoteDevice remoteDevice = DeviceFinder.GetDevice(device, string.Empty, ei);
            MessageBus.Send(new LogMessage { Text = $"Auto close batch on {device?.DeviceName ?? "no default device"}." });
            if (remoteDevice == null || !remoteDevice.CheckConnection())
            {
                return false;
            }

            ei.TransFields.TransType = "AutoCloseBatch";
            remoteDevice.Online();
            try
            {
                remoteDevice.DoTransaction(null);
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage { Text = $"Auto close batch: {ex}" });
                return false;
            }

            return true;
        }
    }
}
