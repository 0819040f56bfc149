namespace Unity.Licensing.Server.Shared.Storage.Audit
{
    /// <summary>
    /// Declaration order fixes the numeric values; add new members only at the end so stored audits
    /// keep their meaning.
    /// </summary>
    public enum AuditActionTypes
    {
        // License version 1 client request a floating license for the first time
        FloatingLeaseAcquired,

        // If the UI left open or if a program reruns the normal license check process it will renew its license and we save the update in the DB
        FloatingLeaseRenewed,

        // When leaving play mode, we revoke the floating license and we save the update in the DB
        FloatingLeaseRevoked,

        // Client synchronizes entitlements
        FloatingLeaseConverted,

        // License version 1 client request a node locked license
        BorrowLeaseAcquired,

        /// <summary>
        /// Renewal of a borrow lease, for example through the BorrowLease route.
        /// </summary>
        BorrowLeaseRenewed,

        BorrowLeaseRevoked
    }
}
