namespace Unity.Pipeline.Commands
{
    /// <summary>How a command changes state.</summary>
    public enum CommandEffect
    {
        /// <summary>No declared effect.</summary>
        Unspecified,
        /// <summary>
        /// Unspecified is zero, so attributes that never set Effect report it.
        /// </summary>
        ReadOnly,
        Idempotent,
        Additive,
        Destructive,
    }
}
