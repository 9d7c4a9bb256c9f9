/*
 * Carries a captured signature as a string on the bus.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    public class SignatureCaptured : MessageBase
    {
        public string Signature { get; set; }
    }
}
