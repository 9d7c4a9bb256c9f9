/*
 * AbortCurrent message tagged with the name of the device it targets.
 */
namespace Implementations
{
    using Messaging.Messages;

    public class DeviceAbortCurrent : AbortCurrent
    {
        public string DeviceName { get; set; }
    }
}
