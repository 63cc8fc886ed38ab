/*
 * Internal backing for the public command structs, whose forwarding members call these for
 * arguments, cancellation, results, records, logging, per-stream text and byte output, and input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Pipeline.Commands
{
    internal interface ICommandHost
    {
        IReadOnlyList<string> Arguments { get; }
        CancellationToken CancellationToken { get; }
        void WriteResult(object result);
        void WriteRecord(object record);
        void Log(CommandLogLevel level, string message);
        TextWriter Writer(CommandStream stream);
        void Write(CommandStream stream, ReadOnlySpan<byte> data);
        ValueTask<string> ReadLineAsync();
        ValueTask<int> ReadAsync(Memory<byte> buffer);
    }
}
