using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Pipeline.Commands
{
    /// <summary>Runs a command line: finds the command, binds its arguments, runs it and tells how it ended.</summary>
    public static class CommandPipeline
    {
        // The group of a command declared without one (CliCommandAttribute's own rule); its commands are also found
        // by their name alone.
        private const string k_GlobalGroup = "global";
        /// <summary>
        /// DeclaredOnly keeps a derived type from listing its base's static commands a second time.
        /// </summary>
        private const BindingFlags k_CommandMethods =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>Runs the command that <paramref name="arguments"/> names, among the static methods marked
        /// [CliCommand] or [CliGroupCommand] in <paramref name="assemblies"/>.</summary>
        /// <remarks>
        /// The words before the first option name the command (case-insensitive): "group name", "group.name", a group
        /// command by its group alone, or a command of the global group by its name alone. A [CliCommand] with a
        /// description only is named after its method, in the global group. The words after it are options: "--name value", "--name=value", or "--flag"
        /// alone for a bool. A parameter takes the option of its [CliArg] name (else its own name), else the [CliArg]
        /// DefaultValue, else its own default; CommandContext and CancellationToken parameters get the run's.
        /// The command runs on the caller's thread until its first await; its return value, unless void, a Task or
        /// an ExitCode, is written as its result.
        /// </remarks>
        /// <returns>The ExitCode the command returned; else Success; InvalidUsage when no command was named, an
        /// option is unknown, lacks or has a bad value, or a Required one is missing (the command didn't run);
        /// NotFound for an unknown command; Failed when the command threw or logged an error; Cancelled when it threw OperationCanceledException or the token was cancelled.</returns>
        public static async Task<ExitCode> RunAsync(IReadOnlyList<string> arguments, IEnumerable<Assembly> assemblies,
            TextReader input, TextWriter output, TextWriter error, CancellationToken cancellationToken = default)
        {
            var host = new CommandHost(input, output, error, cancellationToken);
            try
            {
                return await RunAsync(host, arguments, assemblies);
            }
            finally
            {
                // Both writers are flushed whatever the outcome, including an exception escaping
                // the inner run.
                await output.FlushAsync();
                await error.FlushAsync();
            }
        }

        private static async Task<ExitCode> RunAsync(CommandHost host, IReadOnlyList<string> arguments,
            IEnumerable<Assembly> assemblies)
        {
            if (arguments.Count == 0 || IsOption(arguments[0]))
            {
                return Usage(host, "no command given");
            }

            // The words before the first option name the command: commands take no positional arguments.
            var words = arguments.TakeWhile(a => !IsOption(a)).ToArray();
            // Three or more command words name nothing and are reported as unknown, not as bad
            // usage.
            var method = words.Length <= 2 ? Find(words, assemblies) : null;
            if (method == null)
            {
                host.Log(CommandLogLevel.Error, $"unknown command '{string.Join(" ", words)}'");
                return ExitCode.NotFound;
            }

            host.Arguments = arguments.Skip(words.Length).ToArray();
            var problem = Bind(host, method, out var values);
            if (problem != null)
            {
                return Usage(host, problem);
            }

            // Checked after binding, so a cancelled run never invokes the command.
            if (host.CancellationToken.IsCancellationRequested)
            {
                return ExitCode.Cancelled;
            }

            try
            {
                // DoNotWrapExceptions lets the command's own exception reach the catches. Without
                // it, OperationCanceledException would arrive as TargetInvocationException and
                // count as Failed.
                var value = method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, values, CultureInfo.InvariantCulture);
                if (value is Task task)
                {
                    await task;
                    // An async Task method's runtime task can still be generic, so the declared
                    // return type decides whether a Result exists. A plain Task yields null and
                    // nothing is written.
                    value = method.ReturnType.IsGenericType ? task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task) : null;
                }

                // A returned ExitCode wins over any logged error.
                if (value is ExitCode exitCode)
                {
                    return exitCode;
                }

                if (value != null)
                {
                    host.WriteResult(value);
                }

                // Cancellation outranks a logged error.
                return host.CancellationToken.IsCancellationRequested ? ExitCode.Cancelled
                    : host.ErrorLogged ? ExitCode.Failed
                    : ExitCode.Success;
            }
            catch (OperationCanceledException)
            {
                return ExitCode.Cancelled;
            }
            catch (Exception e)
            {
                host.Log(CommandLogLevel.Error, $"{e.GetType().Name}: {e.Message}");
                return ExitCode.Failed;
            }
        }

        /// <summary>Finds the command named by "group name", or by one word: "group.name", a group, a global name.</summary>
        private static MethodInfo Find(string[] words, IEnumerable<Assembly> assemblies)
        {
            var commands = Commands(assemblies);
            if (words.Length == 2)
            {
                // With no match, the default tuple's Method is null.
                return commands.FirstOrDefault(c => Matches(c, words[0], words[1])).Method;
            }

            var word = words[0];
            // The last dot splits the word. For example, "a.b.c" becomes group "a.b" and name "c".
            // A leading dot never splits.
            var dot = word.LastIndexOf('.');
            // All three forms are tested on each command in turn, so the first command matching
            // any form wins.
            return commands.FirstOrDefault(c => (dot > 0 && Matches(c, word.Substring(0, dot), word.Substring(dot + 1)))
                || Matches(c, word, null) || Matches(c, k_GlobalGroup, word)).Method;
        }

        /// <summary>A group command matches its group alone (name null) and, if it has one, its name.</summary>
        private static bool Matches((string Group, string Name, bool IsGroup, MethodInfo Method) command, string group,
            string name) =>
            string.Equals(command.Group, group, StringComparison.OrdinalIgnoreCase)
            && (name == null ? command.IsGroup : string.Equals(command.Name, name, StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<(string Group, string Name, bool IsGroup, MethodInfo Method)> Commands(
            IEnumerable<Assembly> assemblies)
        {
            foreach (var type in assemblies.SelectMany(Types))
            {
                foreach (var method in type.GetMethods(k_CommandMethods))
                {
                    var command = method.GetCustomAttribute<CliCommandAttribute>();
                    if (command != null)
                    {
                        // A method carrying both attributes is listed twice, once per form.
                        yield return (command.Group ?? k_GlobalGroup, command.Name ?? method.Name, false, method);
                    }

                    var groupCommand = method.GetCustomAttribute<CliGroupCommandAttribute>();
                    if (groupCommand != null)
                    {
                        yield return (groupCommand.Group, groupCommand.Name, true, method);
                    }
                }
            }
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types from a partly loadable assembly are still searched.
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Binds the parameters from the options; returns what's wrong with them, or null.</summary>
        private static string Bind(CommandHost host, MethodInfo method, out object[] values)
        {
            var parameters = method.GetParameters();
            var bound = new bool[parameters.Length];
            values = new object[parameters.Length];
            var options = host.Arguments;
            for (var i = 0; i < options.Count; i++)
            {
                if (!IsOption(options[i]))
                {
                    return $"unexpected argument '{options[i]}'";
                }

                // Only the first '=' splits. For example, "--filter=a=b" gives name "filter" and
                // value "a=b".
                var name = options[i].Substring(2);
                string text = null;
                var equals = name.IndexOf('=');
                if (equals >= 0)
                {
                    text = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }

                // CommandContext and CancellationToken parameters can never be set from options.
                var parameter = parameters.FirstOrDefault(p => !IsProvided(p.ParameterType)
                    && string.Equals(OptionName(p), name, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                {
                    return $"unknown option '--{name}'";
                }

                var type = parameter.ParameterType;
                // A bare bool flag never consumes the next word, so "--verbose false" fails as an
                // unexpected argument. Use "--verbose=false".
                if (text == null && (Nullable.GetUnderlyingType(type) ?? type) == typeof(bool))
                {
                    text = "true";
                }
                else if (text == null && i + 1 < options.Count && !IsOption(options[i + 1]))
                {
                    text = options[++i];
                }
                else if (text == null)
                {
                    return $"option '--{name}' needs a value";
                }

                // A repeated option overwrites the earlier value.
                if (!TryConvert(text, type, out values[parameter.Position]))
                {
                    return $"invalid value '{text}' for '--{name}'";
                }

                bound[parameter.Position] = true;
            }

            foreach (var parameter in parameters.Where(p => !bound[p.Position]))
            {
                var type = parameter.ParameterType;
                var arg = parameter.GetCustomAttribute<CliArgAttribute>();
                if (type == typeof(CommandContext))
                {
                    values[parameter.Position] = new CommandContext(host);
                }
                else if (type == typeof(CancellationToken))
                {
                    values[parameter.Position] = host.CancellationToken;
                }
                else if (arg != null && arg.Required)
                {
                    return $"missing required option '--{OptionName(parameter)}'";
                }
                else if (arg?.DefaultValue != null)
                {
                    if (!TryConvert(arg.DefaultValue, type, out values[parameter.Position]))
                    {
                        return $"invalid default value for '--{OptionName(parameter)}'";
                    }
                }
                else if (parameter.HasDefaultValue)
                {
                    values[parameter.Position] = parameter.DefaultValue;
                }

                // Otherwise null, which Invoke passes as the type's default.
            }

            return null;
        }

        /// <summary>Converts an option's text (or a DefaultValue) to a parameter's type, by the type's converter.</summary>
        private static bool TryConvert(object value, Type type, out object converted)
        {
            try
            {
                // A value already of the right type is used as it is. Text is parsed with
                // invariant culture, so "1.5" reads as 1.5 for a double in any locale.
                converted = type.IsInstanceOfType(value) ? value
                    : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(Convert.ToString(value, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception)
            {
                converted = null;
                return false;
            }
        }

        /// <summary>
        /// An empty [CliArg] name falls back to the parameter's own name.
        /// </summary>
        private static string OptionName(ParameterInfo parameter) =>
            parameter.GetCustomAttribute<CliArgAttribute>()?.Name is { Length: > 0 } name ? name : parameter.Name;

        private static bool IsProvided(Type type) => type == typeof(CommandContext) || type == typeof(CancellationToken);

        private static bool IsOption(string argument) => argument.StartsWith("--", StringComparison.Ordinal);

        private static ExitCode Usage(CommandHost host, string message)
        {
            host.Log(CommandLogLevel.Error, message);
            return ExitCode.InvalidUsage;
        }
    }
}
