/*
 * Forwards messages to the host's Log at the matching CommandLogLevel; a default-constructed
 * instance has no host, so every method throws InvalidOperationException.
 */
namespace Unity.Pipeline.Commands
{
    public readonly struct CommandLog
    {
        private readonly ICommandHost m_Host;

        internal CommandLog(ICommandHost host)
        {
            m_Host = host;
        }

        public void Error(string message) => Host.Log(CommandLogLevel.Error, message);
        public void Warning(string message) => Host.Log(CommandLogLevel.Warning, message);
        public void Info(string message) => Host.Log(CommandLogLevel.Info, message);
        public void Debug(string message) => Host.Log(CommandLogLevel.Debug, message);

        private ICommandHost Host => m_Host ?? throw CommandContext.NotFromPipeline();
    }
}
