using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.EntitlementResolver.Ulf
{
    public class UlfLicenseResolver : IResolver
    {
        private readonly IContextValidator m_ContextValidator;

        public UlfLicense? License { get; set; }

        /// <summary>Initializes a new instance of the <see cref="UlfLicenseResolver"/> class.</summary>
        /// <param name="license">The value to use for <see cref="License"/>; null gives no groups.</param>
        /// <param name="contextValidator">Checks the license's machine bindings.</param>
        public UlfLicenseResolver(UlfLicense? license, IContextValidator contextValidator)
        {
            License = license;
            m_ContextValidator = contextValidator;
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
                yield return new UlfLicenseEntitlementGroup(License);
            }
        }

        /// <summary>
        /// Gets all entitlement groups from this resolver, but only those that
        /// have all validity constraints in the current context.
        /// </summary>
        /// <returns>The entitlement groups that were resolved and are valid.</returns>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
        {
            return GetAllEntitlementGroups().Where(eg => m_ContextValidator.IsValidInContext(eg));
        }
    }
}
