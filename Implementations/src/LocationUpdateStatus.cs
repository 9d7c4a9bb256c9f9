/*
 * MVVM Light message reporting whether a location update succeeded.
 */
namespace Implementations
{
    using GalaSoft.MvvmLight.Messaging;

    public class LocationUpdateStatus : MessageBase
    {
        public bool Success { get; set; }
    }
}
