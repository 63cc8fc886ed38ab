/*
 * Declares one example command, common.greet. Main passes the process arguments, this assembly and
 * the console streams to CommandPipeline.RunAsync, and returns its result as the exit code.
 */
using System;
using System.Threading.Tasks;
using Unity.Pipeline.Commands;

namespace Unity.Pipeline.Commands.Example
{
    public static class Program
    {
        [CliCommand("common.greet", "Greets someone.")]
        private static string Greet([CliArg("name", "Who to greet.", Required = true)] string name,
            [CliArg("greeting", "The greeting.", DefaultValue = "Hello")] string greeting)
        {
            // Required does not stop a blank or whitespace-only name, so such a name is rejected
            // here by throwing.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("The name is empty.");
            }

            return $"{greeting}, {name}!";
        }

        // Runs the command named by the process arguments; the exit code is the pipeline's ExitCode.
        public static async Task<int> Main(string[] args) =>
            (int)await CommandPipeline.RunAsync(args, new[] { typeof(Program).Assembly }, Console.In, Console.Out, Console.Error);
    }
}
