/*
 * Holds a process-wide instance that carries the shared context provider, license resolver and
 * package enforcer. The instance is created on the first read of Instance, and its properties stay
 * null until they are assigned. LicensingService reads Context from it to build client contexts.
 */
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Client.Services.Package;

namespace Unity.Licensing.Client.Services
{
    public class StatefulEntitlementResolver
    {
        static StatefulEntitlementResolver s_Instance;

        StatefulEntitlementResolver()
        {
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public static StatefulEntitlementResolver Instance => LazyInitializer.EnsureInitialized(ref s_Instance, () => new StatefulEntitlementResolver());

        /// <summary>
        /// Gets or sets the context provider.
        /// </summary>
        public IContextProvider Context { get; set; }

        /// <summary>
        /// Gets or sets the license resolver.
        /// </summary>
        public IResolver Resolver { get; set; }

        /// <summary>
        /// Gets or sets the package enforcer.
        /// </summary>
        public PackageEnforcer PackageEnforcer { get; set; }
    }
}
