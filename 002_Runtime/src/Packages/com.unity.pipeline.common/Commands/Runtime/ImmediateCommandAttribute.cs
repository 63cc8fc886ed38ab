/*
 * Internal, sealed method marker with no data, one per method.
 */
using System;

namespace Unity.Pipeline.Commands
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ImmediateCommandAttribute : Attribute
    {
    }
}
