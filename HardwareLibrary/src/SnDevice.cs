/*
 * Holds a device's serial number; EasyIntegrator creates one for SerialNumberDeviceInfo.
 */
using ZalraVex.Interface;

namespace HardwareLibrary
{
    public class SnDevice : IsnDevice
    {
        public string SerialNumber { get; set; }
    }
}
