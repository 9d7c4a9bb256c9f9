/*
 * MVVM Light message carrying a question text and who raised it.
 */
namespace Implementations
{
    using GalaSoft.MvvmLight.Messaging;

    public class RaiseQuestion : MessageBase
    {
        public string From { get; set; }

        public string Question { get; set; }
    }
}
