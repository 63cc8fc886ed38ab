/*
 * Reads command input from the host as a text line or as bytes into a caller buffer; without a
 * host, both reads throw InvalidOperationException.
 */
using System;
using System.Threading.Tasks;

namespace Unity.Pipeline.Commands
{
    public readonly struct CommandReader
    {
        private readonly ICommandHost m_Host;

        internal CommandReader(ICommandHost host)
        {
            m_Host = host;
        }

        public ValueTask<string> ReadLineAsync() => Host.ReadLineAsync();
        public ValueTask<int> ReadAsync(Memory<byte> buffer) => Host.ReadAsync(buffer);

        private ICommandHost Host => m_Host ?? throw CommandContext.NotFromPipeline();
    }
}
