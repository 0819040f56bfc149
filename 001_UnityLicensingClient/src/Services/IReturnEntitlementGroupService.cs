using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Returns entitlement groups and assigned seats of this machine.
/// </summary>
public interface IReturnEntitlementGroupService
{
    Task<AggregatedResultsWithCode<string>> ReturnEntitlementGroups(IList<string> entitlementGroupIds, CancellationToken ct = default);

    Task<IEnumerable<ResultWithCode<string>>> ReturnAssignedLicenses(IEnumerable<string> entitlementGroupIds, CancellationToken ct = default);
}
