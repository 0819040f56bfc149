using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit;

/// <summary>
/// Records entitlement requests and their results; the analytics grant cache reads these records to
/// find new grants.
/// </summary>
public interface IAuditService
{
    /// <summary>
    ///     Save an entitlement request and its result
    /// </summary>
    void AuditEntitlementRequest(
        IContextProvider context,
        IPipeContext pipeContext,
        string requestedEntitlement,
        bool isLicensedPackage,
        bool hasBeenGranted,
        string entitlementGroupId);
}
