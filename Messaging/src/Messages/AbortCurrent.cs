/*
 * An empty bus message; its type alone is the signal.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    public class AbortCurrent : MessageBase
    {
    }
}
