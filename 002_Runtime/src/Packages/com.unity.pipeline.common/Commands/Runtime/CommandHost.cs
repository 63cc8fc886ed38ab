using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Pipeline.Commands
{
    /// <summary>The host of one command run over its standard input, output and error. Results and records go to the
    /// output one line each (strings as they are, other values by their invariant ToString()); log messages go to the
    /// error stream as "level: message".</summary>
    internal sealed class CommandHost : ICommandHost
    {
        private readonly TextReader m_Input;
        private readonly TextWriter m_Output;
        private readonly TextWriter m_Error;
        private readonly Encoder m_InputEncoder = Encoding.UTF8.GetEncoder();
        private readonly char[] m_InputChars = new char[1024];
        private readonly byte[] m_InputBytes = new byte[Encoding.UTF8.GetMaxByteCount(1024)];
        private int m_InputOffset;
        private int m_InputCount;

        internal CommandHost(TextReader input, TextWriter output, TextWriter error, CancellationToken cancellationToken)
        {
            m_Input = input;
            m_Output = output;
            m_Error = error;
            CancellationToken = cancellationToken;
        }

        /// <summary>The arguments after the command's name: its options.</summary>
        public IReadOnlyList<string> Arguments { get; internal set; } = Array.Empty<string>();
        public CancellationToken CancellationToken { get; }

        /// <summary>Whether an error was logged, which fails the run.</summary>
        internal bool ErrorLogged { get; private set; }

        public void WriteResult(object result) => WriteLine(m_Output, Convert.ToString(result, CultureInfo.InvariantCulture));
        public void WriteRecord(object record) => WriteLine(m_Output, Convert.ToString(record, CultureInfo.InvariantCulture));

        public void Log(CommandLogLevel level, string message)
        {
            ErrorLogged |= level == CommandLogLevel.Error;
            WriteLine(m_Error, level.ToString().ToLowerInvariant() + ": " + message);
        }

        public TextWriter Writer(CommandStream stream) => stream == CommandStream.Error ? m_Error : m_Output;

        public void Write(CommandStream stream, ReadOnlySpan<byte> data)
        {
            // Bytes go to the stream under a StreamWriter as they are; any other writer takes them as UTF-8 text.
            var writer = Writer(stream);
            if (writer is StreamWriter streamWriter)
            {
                streamWriter.Flush();
                streamWriter.BaseStream.Write(data);
            }
            else
            {
                writer.Write(Encoding.UTF8.GetString(data));
            }
        }

        public ValueTask<string> ReadLineAsync() => m_Input.ReadLineAsync(CancellationToken);

        public async ValueTask<int> ReadAsync(Memory<byte> buffer)
        {
            // The text input is read as UTF-8 bytes; what doesn't fit the buffer is kept for the next read.
            while (m_InputOffset == m_InputCount && buffer.Length > 0)
            {
                var count = await m_Input.ReadAsync(m_InputChars, CancellationToken);
                m_InputCount = m_InputEncoder.GetBytes(m_InputChars, 0, count, m_InputBytes, 0, count == 0);
                m_InputOffset = 0;
                if (count == 0)
                {
                    break;
                }
            }

            var length = Math.Min(buffer.Length, m_InputCount - m_InputOffset);
            m_InputBytes.AsMemory(m_InputOffset, length).CopyTo(buffer);
            m_InputOffset += length;
            return length;
        }

        private static void WriteLine(TextWriter writer, string text) => writer.Write(text + "\n");
    }
}
