/*
 * Returns details of the entitlement groups that the resolver provider lists, each converted into
 * an IPC DTO. HandleRequest first asks the provider to update its resolver, then maps
 * GetAllEntitlementGroupsDetails through the static FromEntitlementGroups, FromEntitlementGroup
 * and FromValidationErrorEnum converters, which hold no state. This controller applies no validity
 * filter of its own, so each group's status and validation errors are reported as the group
 * carries them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.Enums;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class EntitlementGroupsDetailsController : Controller<EntitlementGroupsDetailsRequest>
    {
        private readonly ILogger<EntitlementGroupsDetailsController> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;


        public EntitlementGroupsDetailsController(ILogger<EntitlementGroupsDetailsController> logger, IEntitlementResolverProvider entitlementResolverProvider)
        {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_Logger = logger;
        }

        public override Response HandleRequest(EntitlementGroupsDetailsRequest request, CancellationToken cancellationToken)
        {
            // The update runs with null arguments and an Unknown source. A failure is only logged,
            // and the request still answers from whatever groups the provider holds.
            var updateResolverResult = m_EntitlementResolverProvider.UpdateResolver(null, null, UpdateResolverSource.Unknown);
            if (!updateResolverResult.Success)
            {
                m_Logger.LogWarning("Could not update resolver before processing EntitlementGroupDetails request. Details: {updateResolverResult.Error}", updateResolverResult.Error);
            }

            // The list is materialized here so that FromEntitlementGroups can both map and count
            // it without running the source query twice.
            return FromEntitlementGroups(m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails().ToList());
        }

        /// <summary>
        /// Always reports 200, even for zero groups, and the status text states the count.
        /// </summary>
        public static EntitlementGroupsDetailsResponse FromEntitlementGroups(IEnumerable<IEntitlementGroup> entitlementGroups)
        {
            return new EntitlementGroupsDetailsResponse
            {
                EntitlementGroupsDetails = entitlementGroups
                    .Select(x => FromEntitlementGroup(x))
                    .ToList(),
                ResponseCode = 200,
                ResponseStatus = $"Success, found: {entitlementGroups.Count()} groups"
            };
        }

        /// <summary>
        /// Missing dates become empty strings rather than null, and every validation error becomes
        /// a code and message pair.
        /// </summary>
        public static EntitlementGroupDetailIpcDto FromEntitlementGroup(IEntitlementGroup group)
        {
            return new EntitlementGroupDetailIpcDto
            {
                ProductName = group.ProductName,
                ProductType = group.GetProductType(),
                EntitlementGroupId = group.Identifier,
                EntitlementGroupIdHash = group.IdentifierHash,
                StartDate = group.ValidFrom?.ToIso() ?? string.Empty,
                ExpirationDate = group.ValidTo?.ToIso() ?? string.Empty,
                LicenseFilePath = group.Path,
                SubscriptionEndDate = group.SubscriptionEndDate?.ToIso() ?? string.Empty,
                UpdateDate = group.UpdateDate?.ToIso() ?? string.Empty,
                Status = group.GetStatus(),
                OrganizationId = group.OrganizationId,
                OrganizationName = group.OrganizationName,
                OrganizationSlug = group.OrganizationSlug,
                Namespace = group.Namespace,
                SubsGroup = group.SubsGroup,
                Tag = group.Tag,
                Type = group.Type,
                LicenseType = group.LicenseType?.ToString("G"),
                ValidationErrors = group.ValidationErrors.Select(FromValidationErrorEnum).ToList()
            };
        }

        /// <summary>
        /// Code is the enum member's name, and Message comes from the GetDescription extension.
        /// </summary>
        public static ValidationErrorIpcDto FromValidationErrorEnum(EntitlementGroupError error)
        {
            return new ValidationErrorIpcDto
            {
                Code = error.ToString(),
                Message = error.GetDescription()
            };
        }
    }
}
