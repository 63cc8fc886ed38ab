using System;

namespace Unity.Pipeline.MethodReload
{
    /// <summary>Attribute used to mark a method for hot-reload support.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class MethodReloadAttribute : Attribute
    {
        /// <summary>Determines whether the method should mark itself as requiring running on the main thread before every dispatch.</summary>
        /// <remarks>For the most part, especially methods interfacing with UnityEngine, all calls to method reload
        /// methods should take place on the main thread. This property does not need to be manually set unless your method decorated
        /// with [MethodReload] calls methods that don't have to take place on the main thread.</remarks>
        public bool RequireMainThread { get; set; } = true;
    }
}
