/*
 * Tests how CommandPipeline finds the attributed static methods in the given assembly, binds
 * command-line words to their parameters and reports the outcome. Each test goes through Run,
 * which feeds a string as standard input and captures output and error in string writers, so
 * assertions compare exact text, trailing newlines included, along with the ExitCode. The private
 * methods at the top are the commands under test.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Pipeline.Commands;
using Xunit;

public class CommandTests
{
    // The commands these tests run, found by the pipeline in this assembly.
    [CliCommand("cmdtest", "add", "Adds two numbers.")]
    private static long Add([CliArg("a", "First.", Required = true)] int a, [CliArg("b", "Second.", DefaultValue = 40)] long b,
        [CliArg("negate", "Negates the sum.")] bool negate) => negate ? -(a + b) : a + b;

    /// <summary>
    /// Registered under the group name alone, so the single word 'cmdtest' runs it.
    /// </summary>
    [CliGroupCommand("cmdtest", "The group's own command.")]
    private static string Group() => "group";

    /// <summary>
    /// With no name given, the method name is the command name, reachable as 'cmdtestplain' (case
    /// is ignored) or as 'global CmdTestPlain'.
    /// </summary>
    [CliCommand("Named after its method, in the global group.")]
    private static string CmdTestPlain() => "plain";

    [CliCommand("cmdtest.lookup", "Reports a missing key.")]
    private static Task<ExitCode> Lookup([CliArg("key", "The key.")] string key) => Task.FromResult(ExitCode.NotFound);

    [CliCommand("cmdtest.fail", "Throws.")]
    private static void Fail() => throw new InvalidOperationException("boom");

    /// <summary>
    /// Logging an error without throwing still makes the run Failed; the message reaches the error
    /// writer with an 'error: ' prefix.
    /// </summary>
    [CliCommand("cmdtest.complain", "Logs an error.")]
    private static void Complain(CommandContext context) => context.Log.Error("bad input");

    /// <summary>
    /// Never completes by itself: Delay throws once the context token is cancelled, and the
    /// pipeline reports that as ExitCode.Cancelled.
    /// </summary>
    [CliCommand("cmdtest.wait", "Waits until cancelled.")]
    private static async Task Wait(CommandContext context) => await Task.Delay(Timeout.Infinite, context.CancellationToken);

    [CliCommand("cmdtest.echo", "Writes through each of its context's writers.")]
    private static async Task<ExitCode> Echo(CommandContext context, [CliArg("tag", "A tag.")] string tag)
    {
        // Reads the first input line, then up to 16 raw bytes of what is left; with input "first
        // line\nrește", the rest is 6 bytes in UTF-8 because 'ș' takes two, so count is 6.
        var line = await context.Std.In.ReadLineAsync();
        var buffer = new byte[16];
        var count = await context.Std.In.ReadAsync(buffer);
        context.Result.Write(line);
        context.Result.WriteRecord(count);
        // Arguments holds the raw words after the command name, here '--tag' and 't', so it prints
        // '--tag,t'.
        context.Result.WriteRecord(string.Join(",", context.Arguments));
        context.Std.Out.WriteLine("out " + Encoding.UTF8.GetString(buffer, 0, count));
        context.Std.Out.Write(Encoding.UTF8.GetBytes("bytes\n"));
        context.Std.Error.Write("err\n");
        // A warning goes to the error writer with a 'warning: ' prefix and, unlike an error,
        // leaves the run at Success.
        context.Log.Warning("careful " + tag);
        return ExitCode.Success;
    }

    private static async Task<(ExitCode Code, string Out, string Error)> Run(string input, CancellationToken token,
        params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CommandPipeline.RunAsync(args, new[] { typeof(CommandTests).Assembly }, new StringReader(input),
            output, error, token);
        return (code, output.ToString(), error.ToString());
    }

    private static Task<(ExitCode Code, string Out, string Error)> Run(params string[] args) => Run("", CancellationToken.None, args);

    [Fact]
    public async Task UnknownCommandIsNotFound()
    {
        var run = await Run("cmdtest", "nothing", "--a", "1");
        Assert.Equal(ExitCode.NotFound, run.Code);
        Assert.Equal("error: unknown command 'cmdtest nothing'\n", run.Error);
        Assert.Equal(ExitCode.NotFound, (await Run("nothing.at.all")).Code);
        // A command's own ExitCode is the run's.
        Assert.Equal(ExitCode.NotFound, (await Run("cmdtest.lookup", "--key", "k")).Code);
    }

    [Fact]
    public async Task BadArgumentsAreInvalidUsageAndRunNothing()
    {
        // '--b' alone does not satisfy the required '--a'; the empty output shows that Add never
        // ran.
        var missing = await Run("cmdtest", "add", "--b", "1");
        Assert.Equal((ExitCode.InvalidUsage, "", "error: missing required option '--a'\n"), missing);
        Assert.Equal("error: unknown option '--c'\n", (await Run("cmdtest", "add", "--a", "1", "--c", "2")).Error);
        Assert.Equal("error: invalid value 'x' for '--a'\n", (await Run("cmdtest", "add", "--a", "x")).Error);
        Assert.Equal("error: option '--a' needs a value\n", (await Run("cmdtest", "add", "--a")).Error);
        Assert.Equal("error: unexpected argument 'more'\n", (await Run("cmdtest", "add", "--a", "1", "more")).Error);
        Assert.Equal((ExitCode.InvalidUsage, "", "error: no command given\n"), await Run(Array.Empty<string>()));
    }

    [Fact]
    public async Task ThrowingOrLoggingAnErrorFails()
    {
        // The error text is the exception's type name and message, with no stack trace.
        Assert.Equal((ExitCode.Failed, "", "error: InvalidOperationException: boom\n"), await Run("cmdtest.fail"));
        Assert.Equal((ExitCode.Failed, "", "error: bad input\n"), await Run("cmdtest.complain"));
    }

    [Fact]
    public async Task CancellationGivesCancelled()
    {
        using var running = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        Assert.Equal(ExitCode.Cancelled, (await Run("", running.Token, "cmdtest.wait")).Code);
        // Cancelled before it starts: the command doesn't run.
        Assert.Equal((ExitCode.Cancelled, "", ""), await Run("", new CancellationToken(true), "cmdtest", "add", "--a", "1"));
    }

    [Fact]
    public async Task BindsNamedAndDefaultArgumentsAndWritesTheReturnValue()
    {
        // b defaults to 40, so '--a 2' gives 2 + 40 = 42, and the returned long is printed
        // followed by a newline.
        Assert.Equal((ExitCode.Success, "42\n", ""), await Run("cmdtest", "add", "--a", "2"));
        // '--negate' is a flag that takes no value, '--B' matches b regardless of case, and
        // '--a=2' gives its value inline: -(2 + 3) = -5.
        Assert.Equal((ExitCode.Success, "-5\n", ""), await Run("cmdtest", "add", "--negate", "--B", "3", "--a=2"));
    }

    [Fact]
    public async Task FindsGroupDottedAndGlobalNames()
    {
        Assert.Equal("group\n", (await Run("cmdtest")).Out);
        // The dotted name reaches the same command as 'cmdtest add'; with b defaulting to 40, 1 +
        // 40 = 41.
        Assert.Equal("41\n", (await Run("cmdtest.add", "--a", "1")).Out);
        Assert.Equal("41\n", (await Run("CMDTEST", "Add", "--a", "1")).Out);
        Assert.Equal("plain\n", (await Run("cmdtestplain")).Out);
        Assert.Equal("plain\n", (await Run("global", "CmdTestPlain")).Out);
    }

    [Fact]
    public async Task ResultLogAndStdReachTheirStreams()
    {
        var run = await Run("first line\nrește", CancellationToken.None, "cmdtest", "echo", "--tag", "t");
        Assert.Equal(ExitCode.Success, run.Code);
        Assert.Equal("first line\n6\n--tag,t\nout rește\nbytes\n", run.Out);
        Assert.Equal("err\nwarning: careful t\n", run.Error);
    }
}
