/*
 * A mutable holder for one entitlement group. UnityLicense fills it through the setters, and the
 * resolver reads it through IEntitlementGroup. Collections start empty rather than null, so a
 * group from an unverified file enumerates as empty.
 */
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// An entitlement group read from a signed XML license file.
    /// </summary>
    public class UnityLicenseEntitlementGroup : IEntitlementGroup
    {
        public string Identifier { get; set; }
        public string? IdentifierHash { get; set; }
        /// <summary>
        /// This stays empty for an unverified file. A null value means the Binding had no Value
        /// attribute.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; set; } = new List<KeyValuePair<string, string>>();
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public DateTime? UpdateDate { get; set; }
        public DateTime? SubscriptionEndDate { get; set; }
        public string Path { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public IEnumerable<Entitlement> Entitlements { get; set; } = new List<Entitlement>();
        public LicenseType? LicenseType { get; set; }
        public string? ProductName { get; set; }
        /// <summary>
        /// There is no setter; callers add to the set, and the HashSet keeps each error at most
        /// once.
        /// </summary>
        public ISet<EntitlementGroupError> ValidationErrors { get; } = new HashSet<EntitlementGroupError>();

        /// <summary>Lease token of the floating or borrow license the group comes from.</summary>
        public string LeaseToken { get; set; }

        /// <summary>
        /// These default to empty. ReadEntitlementGroup assigns GetAttribute results, which are
        /// empty rather than null for a missing attribute.
        /// </summary>
        public string OrganizationId { get; set; } = string.Empty;
        public string OrganizationName { get; set; } = string.Empty;
        public string OrganizationSlug { get; set; } = string.Empty;
        public string Namespace { get; set; } = string.Empty;
        public string SubsGroup { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }
}
