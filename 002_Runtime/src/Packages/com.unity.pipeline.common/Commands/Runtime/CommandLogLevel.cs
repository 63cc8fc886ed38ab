/*
 * Severity passed to the host's Log, from Error down to Debug.
 */
namespace Unity.Pipeline.Commands
{
    internal enum CommandLogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
    }
}
