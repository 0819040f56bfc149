/*
 * When entitlement groups are added or first loaded, checks whether an error-free personal
 * assigned group coexists with an error-free non-personal ULF group. If both exist, it asks
 * IReturnEntitlementGroupService to return the personal one. It always finishes synchronously with
 * a completed task.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;

public class ReturnNonCompliancePersonalLicenseHandler: IEntitlementResolverProviderUpdateHandler
{
    private readonly IReturnEntitlementGroupService m_ReturnEntitlementGroupService;
    private readonly ILogger m_Logger;

    public ReturnNonCompliancePersonalLicenseHandler(IReturnEntitlementGroupService returnEntitlementGroupService, ILogger<ReturnNonCompliancePersonalLicenseHandler> logger)
    {
        m_ReturnEntitlementGroupService = returnEntitlementGroupService;
        m_Logger = logger;
    }

    public Task Handle(IEntitlementResolverProvider entitlementResolverProvider, IList<EntitlementGroupChangeDetails> changes)
    {
        // Other change reasons, and an empty change list, skip all work. A single matching change
        // is enough to inspect every group the provider holds, not just the changed ones.
        if (changes.Any(x=>x.ChangeReason == EntitlementGroupChangeReason.EntitlementGroupAdded || x.ChangeReason == EntitlementGroupChangeReason.FirstLoad))
        {
            var groupDetails = entitlementResolverProvider.GetAllEntitlementGroupsDetails();

            // Materialises the groups once, reusing an existing array, so the two searches below
            // don't enumerate a possibly lazy sequence twice.
            var entitlementGroups = groupDetails as IEntitlementGroup[] ?? groupDetails.ToArray();
            var personalAssigned = entitlementGroups.FirstOrDefault(group => !group.HasErrors && group.IsPersonalAssigned);

            if (personalAssigned == null)
                return Task.CompletedTask;

            // Only the first match of each search is used. Groups with errors never count on
            // either side, so a broken non-personal license cannot trigger the return.
            var nonPersonal = entitlementGroups.FirstOrDefault(group => !group.HasErrors && !group.IsPersonal && group.IsUlf);

            if (nonPersonal != null)
            {
                m_Logger.LogInformation("Personal NUL [{personalAssigned.Identifier}] and non-Personal [{nonPersonal.Identifier}] licenses found. Returning Personal NUL.", personalAssigned.Identifier, nonPersonal.Identifier);
                m_ReturnEntitlementGroupService.ReturnAssignedLicenses(new[] { personalAssigned.Identifier });
            }
        }
        return Task.CompletedTask;
    }
}
