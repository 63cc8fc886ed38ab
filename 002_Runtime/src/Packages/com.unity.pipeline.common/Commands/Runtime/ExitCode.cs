namespace Unity.Pipeline.Commands
{
    /// <summary>How a command invocation concluded.</summary>
    public enum ExitCode
    {
        /// <summary>The command completed.</summary>
        Success = 0,
        /// <summary>Bad input or a malformed request; no command ran.</summary>
        InvalidUsage = 2,
        /// <summary>A command ran and reported an error.</summary>
        Failed = 6,
        /// <summary>A named command, group, or asset wasn't found.</summary>
        NotFound = 13,
        /// <summary>The command timed out.</summary>
        TimedOut = 14,
        /// <summary>The command was cancelled.</summary>
        Cancelled = 130,
    }
}
