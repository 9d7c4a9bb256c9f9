/*
 * Looks up a location by its id on the VTS service.
 */
using HardwareLibrary.net.cloudapp.vtsservice;

namespace HardwareLibrary.Interfaces
{
    public interface IVtsClient
    {
        Location GetLocation(string locationId);
    }
}
