using System.Threading;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Process-wide holder for the active context and resolver, which callers set and read through
    /// Instance.
    /// </summary>
    public class StatefulEntitlementResolver
    {
        static StatefulEntitlementResolver s_Instance;

        StatefulEntitlementResolver() { }

        /// <summary>
        /// Created on first access; concurrent first reads all get the one instance that is
        /// published.
        /// </summary>
        public static StatefulEntitlementResolver Instance => LazyInitializer.EnsureInitialized(ref s_Instance, () => new StatefulEntitlementResolver());

        public IContextProvider Context { get; set; }
        public IResolver Resolver { get; set; }
    }
}
