using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Implementations;
using Messaging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the test classes share: a free port, waiting for a condition, running in a culture, catching what a job sends on the message bus, cancelling a running request.
    /// </summary>
    internal static class Helpers
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Checks every 100 ms until done holds or the seconds are up; whether it holds.
        /// </summary>
        internal static bool Until(Func<bool> done, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>
        /// Runs the job with the thread's culture set to that one, then puts the old one back.
        /// </summary>
        internal static void InCulture(string culture, Action job)
        {
            var saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                job();
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        /// <summary>
        /// Runs the job and returns the last T it sent on the message bus that the filter takes; null if none.
        /// </summary>
        internal static T Heard<T>(Action job, Func<T, bool> mine = null) where T : class
        {
            T heard = null;
            var recipient = new object();
            MessageBus.Receive<T>(recipient, m => { if (mine == null || mine(m)) heard = m; });
            try
            {
                job();
            }
            finally
            {
                MessageBus.UnRegister<T>(recipient);
            }
            return heard;
        }

        /// <summary>
        /// Runs the job and returns the last T it sent on the message bus that the filter takes; fails if none.
        /// </summary>
        internal static T Sent<T>(Action job, Func<T, bool> mine) where T : class
        {
            T sent = Heard(job, mine);
            Assert.NotNull(sent);
            return sent;
        }

        /// <summary>
        /// Runs the request on a thread and sends a cancel (or an abort) for the device until it is done; false if it is not within 10 s.
        /// </summary>
        internal static bool CancelUntilDone(ThreadStart request, string deviceName, bool abort)
        {
            var thread = new Thread(request);
            thread.Start();
            for (int i = 0; i < 100 && !thread.Join(100); i++)
            {
                if (abort)
                {
                    MessageBus.Send(new DeviceAbortCurrent { DeviceName = deviceName });
                }
                else
                {
                    MessageBus.Send(new DeviceSoftwareCancel { DeviceFriendlyName = deviceName });
                }
            }
            return thread.Join(0);
        }
    }
}
