namespace Implementations
{
    using System;
    using Messaging;

    /// <summary>
    /// Runs a device's request while a DeviceSoftwareCancel (by friendly name) or DeviceAbortCurrent
    /// (by name) for that device calls cancel.
    /// </summary>
    public static class DeviceCancel
    {
        public static T While<T>(IRemoteDevice device, Action cancel, Func<T> request)
        {
            MessageBus.Receive<DeviceSoftwareCancel>(device, message =>
            {
                if (message.DeviceFriendlyName == device.DeviceName)
                {
                    cancel();
                }
            });
            MessageBus.Receive<DeviceAbortCurrent>(device, message =>
            {
                if (message.DeviceName == device.DeviceName)
                {
                    cancel();
                }
            });
            try
            {
                return request();
            }
            finally
            {
                MessageBus.UnRegister<DeviceSoftwareCancel>(device);
                MessageBus.UnRegister<DeviceAbortCurrent>(device);
            }
        }
    }
}
