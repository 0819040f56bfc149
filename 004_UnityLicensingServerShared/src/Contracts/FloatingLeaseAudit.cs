/*
 * Describes one audited floating-lease action: user, hashed user, machine, lease id, action type,
 * context text, extra information and timestamp. It is obsolete, and LeaseAudit carries the same
 * fields plus a token.
 */
using System;
using Unity.Licensing.Server.Shared.Storage.Audit;

namespace Unity.Licensing.Server.Shared.Contracts
{
    [Obsolete("Please use LeaseAudit instead as it replaces this object.")]
    public class FloatingLeaseAudit
    {
        public string UserIdentifier { get; set; }
        public string HashedUserIdentifier { get; set; }
        public string MachineIdentifier { get; set; }
        public int FloatingLeaseId { get; set; }
        public AuditActionTypes AuditActionType { get; set; }
        public string ClientContext { get; set; }
        public string AdditionalInformations { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
}
