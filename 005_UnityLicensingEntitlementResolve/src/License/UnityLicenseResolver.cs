/*
 * All grouping is done once, in the constructor, and afterwards the lists are only read. Groups of
 * unverified licenses go to the filtered-out list. Revocations are gathered only from verified
 * licenses but apply to every verified group, including groups in the revoking license itself. The
 * remaining groups are reduced to one per identifier using IsNewer.
 */
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// Resolves the entitlement groups of XML licenses: groups revoked by any license are dropped,
    /// and of several groups with the same identifier the most recently updated one is kept.
    /// </summary>
    public class UnityLicenseResolver : IResolver
    {
        readonly ILogger<UnityLicenseResolver> m_Logger;
        readonly IContextValidator m_ContextValidator;
        /// <summary>
        /// This holds one group per identifier in first-seen order, and a replacement takes the
        /// slot of the group it replaces.
        /// </summary>
        readonly List<IEntitlementGroup> m_EntitlementGroups = new();
        /// <summary>
        /// Only groups of unverified licenses are added here; revoked groups and losing duplicates
        /// are discarded.
        /// </summary>
        readonly List<IEntitlementGroup> m_FilteredOutEntitlementGroups = new();

        public UnityLicenseResolver(ILogger<UnityLicenseResolver> logger, IEnumerable<UnityLicense> licenses, IContextValidator contextValidator)
        {
            m_Logger = logger;
            m_ContextValidator = contextValidator;

            // A null sequence gives a resolver with no groups.
            var licenseList = licenses?.ToList() ?? new List<UnityLicense>();

            // A license whose signature was not verified never grants anything.
            foreach (var unverified in licenseList.Where(l => !l.IsVerified))
            {
                m_FilteredOutEntitlementGroups.AddRange(unverified.EntitlementGroups);
            }

            var verifiedLicenses = licenseList.Where(l => l.IsVerified).ToList();
            // The comparison is ordinal, so identifiers that differ only in case are different. A
            // null Revocations collection counts as none.
            var revoked = new HashSet<string>(verifiedLicenses.SelectMany(l => l.Revocations ?? Array.Empty<string>()), StringComparer.Ordinal);

            foreach (var group in verifiedLicenses.SelectMany(l => l.EntitlementGroups))
            {
                if (group.Identifier != null && revoked.Contains(group.Identifier))
                {
                    m_Logger.LogInformation("Entitlement group {Identifier} is revoked ({Path})", group.Identifier, group.Path);
                    continue;
                }

                // string.Equals treats two nulls as equal, so groups with a null Identifier are
                // deduplicated against each other.
                var index = m_EntitlementGroups.FindIndex(g => string.Equals(g.Identifier, group.Identifier, StringComparison.Ordinal));
                if (index < 0)
                {
                    m_EntitlementGroups.Add(group);
                    continue;
                }

                // When both dates tie, the group seen first stays.
                if (IsNewer(group, m_EntitlementGroups[index]))
                {
                    m_Logger.LogDebug("Entitlement group {Identifier} from {Path} replaces the one from {OtherPath}", group.Identifier, group.Path, m_EntitlementGroups[index].Path);
                    m_EntitlementGroups[index] = group;
                }
            }
        }

        /// <summary>Groups this resolver rejected, with their validation errors set.</summary>
        public IEnumerable<IEntitlementGroup> FilteredOutEntitlementGroups => m_FilteredOutEntitlementGroups;

        public bool HasEntitlementGroups() => m_EntitlementGroups.Count != 0;

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups() => m_EntitlementGroups;

        /// <summary>
        /// The context validator runs again on each enumeration; nothing is cached.
        /// </summary>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
            => m_EntitlementGroups.Where(group => m_ContextValidator.IsValidInContext(group));

        /// <summary>
        /// A missing UpdateDate counts as DateTime.MinValue, so a dated group beats an undated one.
        /// File write time decides only on equal update dates. For example, an undated candidate
        /// against a dated current returns false. With both undated, a candidate file written later
        /// returns true.
        /// </summary>
        static bool IsNewer(IEntitlementGroup candidate, IEntitlementGroup current)
        {
            var candidateDate = candidate.UpdateDate ?? DateTime.MinValue;
            var currentDate = current.UpdateDate ?? DateTime.MinValue;
            if (candidateDate != currentDate)
            {
                return candidateDate > currentDate;
            }

            return candidate.LastUpdateTime > current.LastUpdateTime;
        }
    }
}
