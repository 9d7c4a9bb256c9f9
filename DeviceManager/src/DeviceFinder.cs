using HardwareLibrary;
using Implementations;
using ZalraVex.Ict250;
using ZalraVex.Mp200;
using ZalraVex.Mt30S;
using ZalraVex.S80;

namespace DeviceManager
{
    /// <summary>
    /// The driver of a configured device, by its DeviceType.
    /// </summary>
    public static class DeviceFinder
    {
        /// <returns>Null for no device or a type without a driver (the callers answer "Invalid device").</returns>
        public static IRemoteDevice GetDevice(Device device, string from, EasyIntegrator ei)
        {
            switch (device?.DeviceType)
            {
                case "S80":
                    return new S80(device, from, ei);
                case "MT30S":
                    return new Mt30S(device, from, ei);
                case "ICT250":
                    return new Ict250(device, from, ei);
                case "MP200":
                    return new Mp200(device, from, ei);
                case "Emulator":
                    return new Emulator(device, from, ei);
                default:
                    return null;
            }
        }
    }
}
