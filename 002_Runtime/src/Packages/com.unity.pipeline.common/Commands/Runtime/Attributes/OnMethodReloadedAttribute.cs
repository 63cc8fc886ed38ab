/*
 * Data-free method marker that MeansImplicitUse lets JetBrains tooling treat as used.
 */
using System;
using JetBrains.Annotations;

namespace Unity.Pipeline.MethodReload
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    [MeansImplicitUse]
    public class OnMethodReloadedAttribute : Attribute
    {

    }
}
