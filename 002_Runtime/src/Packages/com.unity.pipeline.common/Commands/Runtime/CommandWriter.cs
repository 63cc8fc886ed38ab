/*
 * Writes text or raw bytes to the output or error stream chosen at construction.
 */
using System;

namespace Unity.Pipeline.Commands
{
    public readonly struct CommandWriter
    {
        private readonly ICommandHost m_Host;
        private readonly CommandStream m_Stream;

        internal CommandWriter(ICommandHost host, CommandStream stream)
        {
            m_Host = host;
            m_Stream = stream;
        }

        public void Write(string text)
        {
            // Host is read first, so a missing host throws even for null or empty text, which
            // otherwise writes nothing.
            var host = Host;
            if (!string.IsNullOrEmpty(text))
            {
                host.Writer(m_Stream).Write(text);
            }
        }

        /// <summary>
        /// Unlike Write, null or empty text still writes, giving just "\n".
        /// </summary>
        public void WriteLine(string text) => Host.Writer(m_Stream).Write(text + "\n");

        public void Write(ReadOnlySpan<byte> data) => Host.Write(m_Stream, data);

        private ICommandHost Host => m_Host ?? throw CommandContext.NotFromPipeline();
    }
}
