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
        /// Lazy creation is unsynchronised, so concurrent first access can create more than one
        /// instance.
        /// </summary>
        public static StatefulEntitlementResolver Instance => s_Instance ?? (s_Instance = new StatefulEntitlementResolver());

        public IContextProvider Context { get; set; }
        public IResolver Resolver { get; set; }
    }
}
