using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License
{
    /// <summary>
    /// Queries over a resolver's entitlement groups.
    /// </summary>
    public static class ResolverExtensions
    {
        public static IEnumerable<string> GetAllEntitlementGroupIds(this IResolver resolver)
        {
            return resolver?.GetAllEntitlementGroups().Select(group => group.Identifier) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// True when the identifier names an editor (product) entitlement, rather than a package.
        /// </summary>
        public static bool IsProductEntitlement(this IResolver resolver, string entitlementId)
        {
            if (string.IsNullOrEmpty(entitlementId))
            {
                return false;
            }

            var id = entitlementId.ToLowerInvariant();
            return EditorEntitlements.AllEditorEntitlements.Contains(id)
                   || (resolver?.GetAllEntitlementGroups()
                       .Any(group => group.Entitlements?.Any(e => string.Equals(e.Identifier, id, StringComparison.OrdinalIgnoreCase)) == true) ?? false);
        }

        /// <summary>
        /// True when a group is valid in the current context and now; false for a null resolver.
        /// </summary>
        public static bool HasActiveEntitlementGroup(this IResolver resolver)
        {
            if (resolver == null)
            {
                return false;
            }

            var now = DateTime.UtcNow;
            return resolver.GetAllEntitlementGroupsValidInContext().Any(group => group.IsValidAt(now));
        }

        public static IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContextByType(this IResolver resolver, LicenseType licenseType)
        {
            return resolver?.GetAllEntitlementGroupsValidInContext().Where(group => group.LicenseType == licenseType)
                   ?? Enumerable.Empty<IEntitlementGroup>();
        }
    }
}
