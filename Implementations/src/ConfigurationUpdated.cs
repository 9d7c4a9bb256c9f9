/*
 * MVVM Light message with no fields; receiving its type is the whole signal.
 */
namespace Implementations
{
    using GalaSoft.MvvmLight.Messaging;

    public class ConfigurationUpdated : MessageBase
    {
    }
}
