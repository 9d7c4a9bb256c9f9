using System;
using GalaSoft.MvvmLight.Messaging;

namespace Messaging
{
    /// <summary>
    /// Process-wide message bus over MvvmLight's default messenger. Handlers are kept alive, so a
    /// handler that captures locals is not collected while it is registered.
    /// </summary>
    public static class MessageBus
    {
        public static void Send<T>(T message)
        {
            Messenger.Default.Send(message);
        }

        public static void Receive<T>(object recipient, Action<T> action)
        {
            Messenger.Default.Register(recipient, action, true);
        }

        public static void UnRegister<T>(object recipient)
        {
            Messenger.Default.Unregister<T>(recipient);
        }
    }
}
