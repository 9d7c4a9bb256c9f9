/*
 * Exposes only a settable serial number string.
 */
namespace ZalraVex.Interface
{
    public interface IsnDevice
    {
        string SerialNumber { get; set; }
    }
}
