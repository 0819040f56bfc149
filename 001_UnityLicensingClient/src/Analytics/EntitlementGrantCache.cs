/*
 * Filters audit items down to those not reported before, remembering each reported one in a set
 * that lasts as long as this cache object.
 */
using System.Collections.Generic;
using static Unity.Licensing.Client.Analytics.AnalyticEvents.EntitlementGrantEvent;

namespace Unity.Licensing.Client.Analytics;

using Unity.Licensing.Client.Audit;

public class EntitlementGrantCache
{
    public HashSet<string> m_CachedGrants = new HashSet<string>();

    public IList<GrantItem> GetNewGrantSinceLastAuditAndUpdateCache(IEnumerable<AuditItem> requestAudits)
    {
        List<GrantItem> newGrants = new List<GrantItem>();
        foreach (var auditItem in requestAudits)
        {
            // Kept items are refusals, and grants that carry an entitlement group id; a grant
            // without a group id is skipped.
            if (!auditItem.Result || !string.IsNullOrEmpty(auditItem.EntitlementGroupIdentifier))
            {
                string? key = MakeKey(auditItem);
                if (!m_CachedGrants.Contains(key))
                {
                    newGrants.Add(new GrantItem(auditItem));
                    m_CachedGrants.Add(key);
                }
            }
        }
        return newGrants;
    }

    private static string MakeKey(AuditItem auditItem)
    {
        // The key pairs entitlement and result, so one entitlement can be reported once as granted
        // and once as refused; for example 'pro:True' and 'pro:False' are separate keys.
        return $"{auditItem.EntitlementIdentifier}:{auditItem.Result}";
    }
}
