using System;
using Unity.Licensing.Server.Shared.Storage.Audit;

namespace Unity.Licensing.Server.Shared.Contracts
{
    public class LeaseAudit
    {
        /// <summary>
        /// The user identifier
        /// </summary>
        public string UserIdentifier { get; set; }

        /// <summary>
        /// The hashed user identifier
        /// </summary>
        public string HashedUserIdentifier { get; set; }

        /// <summary>
        /// The machine identifier
        /// </summary>
        public string MachineIdentifier { get; set; }

        /// <summary>
        /// This is not a unique id, the id will be reused after being deleted
        /// </summary>
        public int FloatingLeaseId { get; set; }

        /// <summary>
        /// The audit type
        /// </summary>
        public AuditActionTypes AuditActionType { get; set; }

        /// <summary>
        /// The client context.
        /// </summary>
        public string ClientContext { get; set; }

        /// <summary>
        /// Additional informations
        /// </summary>
        public string AdditionalInformations { get; set; }

        /// <summary>
        /// The timestamp
        /// </summary>
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// The lease token; it sets this apart from the obsolete FloatingLeaseAudit. Unlike
        /// FloatingLeaseId, nothing shown says whether it is reused.
        /// </summary>
        public string Token { get; set; }
    }
}
