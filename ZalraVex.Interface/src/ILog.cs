/*
 * A single logging call; a message sent without a level logs at Info.
 */
using Messaging;

namespace ZalraVex.Interface
{
    public interface ILog
    {
        void log(string st, Verbosity verbosity = Verbosity.Info);
    }
}
