using System;
using System.Collections.Generic;
using System.Threading;

namespace Unity.Pipeline.Commands
{
    /// <summary>
    /// Each wrapper below is built afresh on every access, and all of them share this host.
    /// </summary>
    public readonly struct CommandContext
    {
        private readonly ICommandHost m_Host;

        /// <summary>
        /// Null is rejected here, so NotFromPipeline is reachable only through
        /// default(CommandContext).
        /// </summary>
        internal CommandContext(ICommandHost host)
        {
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public IReadOnlyList<string> Arguments => Host.Arguments;
        public CommandResult Result => new CommandResult(Host);
        public CommandLog Log => new CommandLog(Host);
        public CommandStreams Std => new CommandStreams(Host);
        public CancellationToken CancellationToken => Host.CancellationToken;

        private ICommandHost Host => m_Host ?? throw NotFromPipeline();

        // Public structs (throughout this file) carry a nullable host: default(T) is constructible but
        // can't be dispatched on, so its members throw.
        internal static InvalidOperationException NotFromPipeline() =>
            new InvalidOperationException(
                "This CommandContext wasn't passed by the pipeline; a command takes the one it is called with.");
    }
}
