/*
 * A MessageBase subclass whose only payload is the settable Text.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    public class UpdateProgressLabel : MessageBase
    {
        public string Text { get; set; }
    }
}
