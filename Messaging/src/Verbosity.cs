/*
 * Levels a log line can take; ILog.log uses Info when none is given.
 */
namespace Messaging
{
    public enum Verbosity
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
        Low,
        normal
    }
}
