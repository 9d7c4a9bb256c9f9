/*
 * SoftwareCancel message tagged with the friendly name of the device it targets.
 */
namespace Implementations
{
    using Messaging.Messages;

    public class DeviceSoftwareCancel : SoftwareCancel
    {
        public string DeviceFriendlyName { get; set; }
    }
}
