/*
 * Carries an exception object on the bus to its registered handlers.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Messaging.Messages
{
    public class ShowException : MessageBase
    {
        public System.Exception Exception { get; set; }
    }
}
