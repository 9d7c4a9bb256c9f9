using System;
using System.Threading;

namespace DeviceManager
{
    /// <summary>
    /// The start: runs the controller in the console until Ctrl+C (SIGINT), then disconnects from the hub.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            IDeviceManagerService service = new DeviceManagerService();
            stopped.WaitOne();
            service.Disconnect(false);
        }
    }
}
