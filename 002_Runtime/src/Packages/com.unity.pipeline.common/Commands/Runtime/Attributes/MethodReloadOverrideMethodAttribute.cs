/*
 * Marks a method with the identifier of a target method; a null identifier throws
 * ArgumentNullException.
 */
using System;

namespace Unity.Pipeline.MethodReload
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class MethodReloadOverrideMethodAttribute : Attribute
    {
        public string TargetMethodId { get; }

        public MethodReloadOverrideMethodAttribute(string targetMethodId)
        {
            TargetMethodId = targetMethodId ?? throw new ArgumentNullException(nameof(targetMethodId));
        }
    }
}
