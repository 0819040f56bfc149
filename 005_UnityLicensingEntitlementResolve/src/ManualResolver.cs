/*
 * Holds entitlement groups added by hand in memory and serves them as a resolver, filtering by
 * machine context on request.
 */
using Unity.Licensing.EntitlementResolver.License.Xml;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver
{
    public class ManualResolver : IResolver
    {
        private readonly IList<IEntitlementGroup> m_EntitlementGroups = new List<IEntitlementGroup>();
        private readonly IContextValidator m_ContextValidator;

        public ManualResolver(IContextValidator contextValidator)
        {
            m_ContextValidator = contextValidator;
        }

        public void AddEntitlementGroup(IEntitlementGroup entitlementGroup)
            => m_EntitlementGroups.Add(entitlementGroup);

        /// <summary>
        /// Counts every stored group, whether or not it is valid in context.
        /// </summary>
        public bool HasEntitlementGroups()
            => m_EntitlementGroups.Count != 0;

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
            => m_EntitlementGroups;

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
            => m_EntitlementGroups.Where(group
                => m_ContextValidator.IsValidInContext(group));

        public void ClearEntitlementGroups()
        {
            m_EntitlementGroups.Clear();
        }
    }
}
