/*
 * Groups a collection of entitlement audits with the one client context they share.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public class EntitlementAuditBatch
    {
        public ClientContext ContextInfo { get; set; }
        public IReadOnlyCollection<EntitlementAudit> Audits { get; set; }
    }
}
