/*
 * Two method attributes describe a command: CliCommandAttribute names it by group and name, given
 * separately or split from one dotted name, while CliGroupCommandAttribute takes a group and
 * leaves the name as an optional named property. Both carry a description, a CommandEffect that
 * defaults to Unspecified, a main-thread flag that defaults to true and a tag array that defaults
 * to empty.
 */
using System;

namespace Unity.Pipeline.Commands
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class CliCommandAttribute : Attribute
    {
        public string Group { get; }
        public string Name { get; }
        public string Description { get; }
        public CommandEffect Effect { get; set; }
        public bool MainThreadRequired { get; set; } = true;
        public string[] Tags { get; set; } = Array.Empty<string>();

        public CliCommandAttribute(string group, string name, string description)
        {
            Group = group ?? throw new ArgumentNullException(nameof(group));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        /// <summary>Name-only form: a dotted command name ("common.ping") whose group is every segment but
        /// the last.</summary>
        public CliCommandAttribute(string name, string description) : this(GroupOf(name), NameOf(name), description)
        {
        }

        /// <summary>Description-only form; group and name are left unset.</summary>
        public CliCommandAttribute(string description)
        {
            // Group and Name stay null here.
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        static string GroupOf(string name)
        {
            // Splits at the last dot, so "tools.assets.build" gives group "tools.assets" and,
            // through NameOf, name "build"; an undotted "ping" falls back to group "global" with
            // name "ping", and a null name also gives "global", after which NameOf returns null
            // and the main constructor throws ArgumentNullException.
            var dot = name?.LastIndexOf('.') ?? -1;
            return dot >= 0 ? name.Substring(0, dot) : "global";
        }

        static string NameOf(string name)
        {
            var dot = name?.LastIndexOf('.') ?? -1;
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class CliGroupCommandAttribute : Attribute
    {
        public string Group { get; }
        /// <summary>
        /// Settable, unlike in CliCommandAttribute, because the constructor leaves it null.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; }
        public CommandEffect Effect { get; set; }
        public bool MainThreadRequired { get; set; } = true;
        public string[] Tags { get; set; } = Array.Empty<string>();

        public CliGroupCommandAttribute(string group, string description)
        {
            Group = group ?? throw new ArgumentNullException(nameof(group));
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }
    }
}
