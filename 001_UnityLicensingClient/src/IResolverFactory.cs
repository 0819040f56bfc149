using System.Collections.Generic;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Factory for entitlement resolvers.
    /// </summary>
    public interface IResolverFactory
    {
        /// <summary>
        /// Get resolver.
        /// </summary>
        /// <param name="licenseFiles">License files.</param>
        /// <returns>Entitlement resolver.</returns>
        IResolver GetResolver(IEnumerable<string> licenseFiles = null);
    }
}
