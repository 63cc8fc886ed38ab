/*
 * Hands command output objects to the host as a result or a record; generic value types are boxed
 * to object.
 */
namespace Unity.Pipeline.Commands
{
    public readonly struct CommandResult
    {
        private readonly ICommandHost m_Host;

        internal CommandResult(ICommandHost host)
        {
            m_Host = host;
        }

        public void Write<T>(T obj) => Host.WriteResult(obj);
        public void WriteRecord<T>(T obj) => Host.WriteRecord(obj);

        private ICommandHost Host => m_Host ?? throw CommandContext.NotFromPipeline();
    }
}
