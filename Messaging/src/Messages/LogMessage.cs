/*
 * Carries log text on the bus, as AutoCloseBatchService sends its progress.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    public class LogMessage : MessageBase
    {
        public string Text { get; set; }
    }
}
