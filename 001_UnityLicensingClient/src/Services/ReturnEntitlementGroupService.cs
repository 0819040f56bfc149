/*
 * Returns entitlement groups, splitting the requested ids by the license type recorded in the
 * refreshed resolver. Ids of Assigned groups are returned together by deactivating their seats
 * through the Genesis service and then refreshing the entitlement license file. Every other id is
 * handled on its own: only ULF licenses can be returned, while Floating, Borrow and unknown types
 * fail with a code. Results from both paths are merged into one aggregate that succeeds if any
 * single return succeeded, after which the resolver is refreshed once more. All of this runs while
 * the provider's lock-file watcher handle is held.
 */
using System.Collections;

using Microsoft.Extensions.Logging;

using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

public class ReturnEntitlementGroupService : IReturnEntitlementGroupService
{
    private readonly ILogger<ReturnEntitlementGroupService> m_Logger;
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

    /// <summary>
    /// These error codes are attached to failed results. 1404 is used both for an id the resolver
    /// does not know and for an unrecognised license type.
    /// </summary>
    private const int k_UnknownLicenseTypeErrorCode = 1501;
    private const int k_UnknownEntitlementGroupErrorCode = 1404;
    /// <summary>
    /// When the license-file refresh fails with this code, DeactivateSeatsAndUpdateFile still
    /// reports deactivated seats as returned.
    /// </summary>
    private const int k_MachineContextIsNotRegisteredErrorCode = 404005;

    public ReturnEntitlementGroupService(
        ILogger<ReturnEntitlementGroupService> logger,
        IGenesisLicensingService genesisLicensingService,
        IEntitlementResolverProvider entitlementResolverProvider)
    {
        m_Logger = logger;
        m_GenesisLicensingService = genesisLicensingService;
        m_EntitlementResolverProvider = entitlementResolverProvider;
    }

    public async Task<AggregatedResultsWithCode<string>> ReturnEntitlementGroups(IList<string> entitlementGroupIds, CancellationToken ct = default)
    {
        // The resolver is refreshed before grouping so the license types reflect the current
        // license files.
        m_EntitlementResolverProvider.UpdateResolver(source: UpdateResolverSource.ReturnLicenseOperation);
        var allResolvedEntitlementGroups = m_EntitlementResolverProvider.Resolver.GetAllEntitlementGroups().ToList();

        //For the duration of the operation, prevent the lockfile being updated by other processes and fire notifications
        using var @_ = m_EntitlementResolverProvider.LockFileWatcher(UpdateResolverSource.ReturnLicenseOperation);

        // Requesting [A, B, C] where only B resolves as Assigned sends A and C to
        // ReturnEntitlementGroup and B to ReturnAssignedLicenses. Except also drops duplicate ids.
        var assignedGroupIds = GetAssignedEntitlementGroupIds(entitlementGroupIds, allResolvedEntitlementGroups);
        var returnTasks = entitlementGroupIds
            .Except(assignedGroupIds)
            .Select(x => ReturnEntitlementGroup(x, allResolvedEntitlementGroups, ct));

        // Non-assigned returns run concurrently, and all of them finish before seat deactivation
        // starts.
        var returnEntitlementGroups = await Task.WhenAll(returnTasks);

        var successResult = await ReturnAssignedLicenses(assignedGroupIds, ct);
        // If nothing succeeded, the aggregate fails with a message listing every requested id.
        var results = successResult.Concat(returnEntitlementGroups).AnySuccessWithCode($"Couldn't return any entitlementGroup [{string.Join(',', entitlementGroupIds)}]");
        if (results.Success)
        {
            var updateResolverResult = m_EntitlementResolverProvider.UpdateResolver(source: UpdateResolverSource.ReturnLicenseOperation);

            if (!updateResolverResult.Success)
            {
                var message = "Failed to update resolver. Details: " + updateResolverResult.Error;
                // A failed resolver refresh is appended to the results as an extra failed entry
                // with a null value.
                results.Results.Add(Result.Fail<string>(message, null));
            }
        }

        return results;
    }

    private async Task<ResultWithCode<string>> ReturnEntitlementGroup(string entitlementGroupId, IList<IEntitlementGroup> allResolvedEntitlementGroups, CancellationToken ct = default)
    {
        // Unknown ids fail here with 1404, so the First call below always finds a match.
        if (allResolvedEntitlementGroups.All(x => !x.IdentifierEquals(entitlementGroupId)))
        {
            return Result.Fail(k_UnknownEntitlementGroupErrorCode, "Entitlement group is unknown", entitlementGroupId);
        }

        var group = allResolvedEntitlementGroups.First(x => x.IdentifierEquals(entitlementGroupId));
        // ReturnEntitlementGroups filters Assigned ids out before calling this method; this arm
        // throws for any that get through.
        var operationResult = group.LicenseType switch
        {
            LicenseType.ULF => await ReturnUlfLicense(ct),
            LicenseType.Floating => Result.Fail(k_UnknownLicenseTypeErrorCode, "Floating license return is not supported", entitlementGroupId),
            LicenseType.Borrow => Result.Fail(k_UnknownLicenseTypeErrorCode, "Borrow license return is not supported", entitlementGroupId),
            LicenseType.Assigned => throw new ArgumentException("Assigned license can not be returned from this method"),
            _ => Result.Fail(k_UnknownEntitlementGroupErrorCode, "License type is unknown", entitlementGroupId)
        };

        // On success the value is the group's own Identifier; on failure it is the requested id,
        // with the operation's code and error.
        return operationResult.Success
            ? Result.Ok(group.Identifier, operationResult.Code)
            : Result.Fail(operationResult.Code, operationResult.Error, entitlementGroupId);
    }

    private async Task<ResultWithCode<string>> ReturnUlfLicense(CancellationToken ct = default)
    {
        return await m_GenesisLicensingService.ReturnUlfLicense(ct);
    }

    public async Task<IEnumerable<ResultWithCode<string>>> ReturnAssignedLicenses(IEnumerable<string> entitlementGroupIds, CancellationToken ct = default)
    {
        // An empty list returns no results without calling the service, so a request with no
        // assigned ids adds nothing to the aggregate.
        if (!entitlementGroupIds.Any())
        {
            return Array.Empty<ResultWithCode<string>>();
        }

        var selectedSeats = SeatSelection.FromSeats(entitlementGroupIds.ToArray());

        return await DeactivateSeatsAndUpdateFile(selectedSeats, ct);
    }

    public async Task<IEnumerable<ResultWithCode<string>>> ReturnAllAssignedLicenses(CancellationToken ct = default)
    {
        var selectedSeats = SeatSelection.AllSeats();

        return await DeactivateSeatsAndUpdateFile(selectedSeats, ct);
    }

    private async Task<IEnumerable<ResultWithCode<string>>> DeactivateSeatsAndUpdateFile(SeatSelection selectedSeats, CancellationToken ct = default)
    {
        var deactivationRequest = new ActivationManagementRequest
        {
            Deactivate = selectedSeats
        };

        // The license file is refreshed even when deactivation failed, but its result is consulted
        // only for seats that deactivated.
        var deactivationResults = await m_GenesisLicensingService.UpdateActivations(deactivationRequest, ct);
        var updateFileResults = await m_GenesisLicensingService.UpdateEntitlementLicenseFile(ct);

        if (!deactivationResults.Success)
        {
            // A failed deactivation request yields one failure per requested seat, or a single
            // entry labelled "All" when every seat was selected.
            return selectedSeats.All
                ? new[] { Result.Fail(deactivationResults.Code, $"Seat deactivation failed with error: {deactivationResults.Error}", "All") }
                : selectedSeats.Ids.Select(seatId => Result.Fail(deactivationResults.Code, $"Seat deactivation failed with error: {deactivationResults.Error}", seatId));
        }

        // A seat that failed to deactivate keeps its own status code. A deactivated seat is Ok if
        // the file update succeeded or failed with the unregistered-machine code; otherwise it
        // fails with the file update's code. For example, a deactivated seat plus a file update
        // failing with any other code reports a failure for that seat.
        return deactivationResults.Value.Results
            .Select(deactivationResult =>
                !deactivationResult.IsSuccessStatusCode
                    ? Result.Fail(deactivationResult.StatusCode, $"Seat deactivation failed with error: {deactivationResult.Message}", deactivationResult.SeatId)
                    : updateFileResults.Success || updateFileResults.Code == k_MachineContextIsNotRegisteredErrorCode
                        ? Result.Ok(deactivationResult.SeatId, deactivationResult.StatusCode)
                        : Result.Fail(updateFileResults.Code, $"File update failed with error: {updateFileResults.Error}", deactivationResult.SeatId)
            );
    }

    private static IEnumerable<string> GetAssignedEntitlementGroupIds(IEnumerable<string> entitlementGroupIds, IEnumerable<IEntitlementGroup> resolvedGroups)
    {

        // Requested ids are matched against Identifier with default string equality, and Intersect
        // returns each match once.
        var assignedGroupIds = resolvedGroups.Where(x => x.LicenseType == LicenseType.Assigned).Select(x => x.Identifier);
        return entitlementGroupIds.Intersect(assignedGroupIds);
    }
}
