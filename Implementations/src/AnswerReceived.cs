/*
 * MVVM Light message that reports a named device's yes-or-no response.
 */
namespace Implementations
{
    using GalaSoft.MvvmLight.Messaging;

    public class AnswerReceived : MessageBase
    {
        public string DeviceName { get; set; }

        public bool Response { get; set; }
    }
}
