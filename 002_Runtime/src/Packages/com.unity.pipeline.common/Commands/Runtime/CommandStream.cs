/*
 * Selects which output a write goes to: standard output or error.
 */
namespace Unity.Pipeline.Commands
{
    internal enum CommandStream : byte
    {
        Out = 0,
        Error = 1,
    }
}
