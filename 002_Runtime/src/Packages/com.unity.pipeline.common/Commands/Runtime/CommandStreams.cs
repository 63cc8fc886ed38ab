/*
 * Hands out an input reader and output and error writers over one host; a missing host throws only
 * when one is used.
 */
namespace Unity.Pipeline.Commands
{
    public readonly struct CommandStreams
    {
        private readonly ICommandHost m_Host;

        internal CommandStreams(ICommandHost host)
        {
            m_Host = host;
        }

        public CommandReader In => new CommandReader(m_Host);
        public CommandWriter Out => new CommandWriter(m_Host, CommandStream.Out);
        public CommandWriter Error => new CommandWriter(m_Host, CommandStream.Error);
    }
}
