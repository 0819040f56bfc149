/*
 * Records one entitlement check: when it ran, the session, context and protocol involved, the
 * entitlement and its group, and whether it was granted.
 */
using System;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public class EntitlementAudit
    {
        public DateTime AuditTimestampUtc { get; set; }
        public string UserAgent { get; set; }
        public string SessionId { get; set; }
        public string ContextId { get; set; }
        public string ProtocolVersion { get; set; }
        public string Entitlement { get; set; }
        public bool HasBeenGranted { get; set; }
        public string EntitlementGroupId { get; set; }
    }
}
