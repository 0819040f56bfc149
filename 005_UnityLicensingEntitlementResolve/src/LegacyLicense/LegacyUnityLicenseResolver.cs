using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    public class LegacyUnityLicenseResolver : IResolver
    {
        public LegacyUnityLicense License { get; set; }

        /// <summary>Initializes a new instance of the <see cref="LegacyUnityLicenseResolver"/> class.</summary>
        public LegacyUnityLicenseResolver()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="LegacyUnityLicenseResolver"/> class.</summary>
        /// <param name="license">The value to use for <see cref="License"/>.</param>
        public LegacyUnityLicenseResolver(LegacyUnityLicense license)
        {
            License = license;
        }

        /// <summary>
        /// Gets a value indicating whether this resolver contains licenses.
        /// </summary>
        /// <returns><see langword="true"/> if this resolver contains licenses; otherwise, <see langword="false"/>.</returns>
        public bool HasEntitlementGroups()
        {
            return License != null;
        }

        /// <summary>
        /// Gets all entitlement groups from this resolver, without checking their validity.
        /// </summary>
        /// <returns>The entitlement groups that were resolved.</returns>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
        {
            if (License != null)
            {
                yield return new LegacyLicenseEntitlementGroup(License);
            }
        }

        /// <summary>
        /// Gets all entitlement groups from this resolver, but only those that
        /// have all validity constraints in the specified <paramref name="context"/>.
        /// </summary>
        /// <param name="context">The context to use when validating entitlement groups.</param>
        /// <returns>The entitlement groups that were resolved and are valid.</returns>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext(IContextProvider context)
        {
            return GetAllEntitlementGroups().Where(eg => eg.IsValidInContext(context));
        }
    }
}
