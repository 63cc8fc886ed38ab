/*
 * Marks a field, property or parameter as a command-line argument with a required name and
 * description; Required and DefaultValue are optional named properties.
 */
using System;

namespace Unity.Pipeline.Commands
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, 
        AllowMultiple = false)]
    public class CliArgAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }
        public bool Required { get; set; }
        public object DefaultValue { get; set; }

        /// <summary>
        /// Null name or description throws ArgumentNullException when the attribute is constructed.
        /// </summary>
        public CliArgAttribute(string name, string description)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }
    }
}
