/*
 * Audit service whose audit call returns at once without doing anything; the private constructor
 * makes the shared Instance the only object of this type.
 */
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit
{
    public class NoopAuditService : IAuditService
    {
        public static NoopAuditService Instance { get; } = new NoopAuditService();

        private NoopAuditService()
        {
        }

        public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string entitlementGroupId)
        {
        }
    }
}
