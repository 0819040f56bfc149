/*
 * Answers an entitlement-details request by matching the requested entitlement ids and package
 * entitlement ids against the groups that the resolver reports as valid in context and valid at
 * the current UTC time. HandleRequest checks the request and picks the status code, while
 * GetEntitlementGroups does the matching. It splits package ids into licensed and free ones
 * through the package enforcer and builds one audit item per requested id. Every audit item is
 * written to the audit service and then passed, with the pipe context's grant cache, to the
 * analytics sender. Groups are read only after the resolver's first load has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class EntitlementDetailsController : Controller<EntitlementDetailsRequest>
    {
        private readonly ILogger<EntitlementDetailsController> m_Logger;
        private readonly IPipeContext m_PipeContext;
        private readonly IContextProvider m_ContextProvider;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IPackageEnforcer m_PackageEnforcer;
        /// <summary>
        /// Receives one call per audit item built in GetEntitlementGroups, together with this
        /// controller's context provider and pipe context.
        /// </summary>
        private readonly IAuditService m_AuditService;

        public EntitlementDetailsController(ILogger<EntitlementDetailsController> logger,
            IPipeContext pipeContext,
            IEntitlementResolverProvider entitlementResolverProvider,
            IContextProvider entitlementContextProvider,
            IPackageEnforcer packageEnforcer,
            IAuditService auditService)
        {
            m_PipeContext = pipeContext;
            m_ContextProvider = entitlementContextProvider;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_PackageEnforcer = packageEnforcer;
            m_AuditService = auditService;
            m_Logger = logger;
        }

        public override Response HandleRequest(EntitlementDetailsRequest request, CancellationToken cancellationToken)
        {
            // Captured once so every group is checked against the same instant.
            var currentTime = DateTime.UtcNow;

            // Waits for the resolver provider's first load to finish before any group is read
            // below.
            m_EntitlementResolverProvider.WaitForFirstLoad().WaitSync();

            // A group must pass both the resolver's context check and IsValidAt for the captured
            // time. A null Resolver yields an empty list, and the request then ends NotFound
            // unless package ids were sent.
            var validGroups = m_EntitlementResolverProvider.Resolver?.GetAllEntitlementGroupsValidInContext().Where(group => group.IsValidAt(currentTime)).ToList() ?? new List<IEntitlementGroup>();

            // Null and empty collections count the same, and the request is rejected only when
            // both id lists are null or empty.
            var requestedEmpty = (request.EntitlementIds == null || request.EntitlementIds.Count == 0) &&
                                 (request.PackageEntitlementIds == null || request.PackageEntitlementIds.Count == 0);

            List<EntitlementDetailsGroupData> entitlementGroupsData = new List<EntitlementDetailsGroupData>();
            var freeEntitlementIds = Array.Empty<string>();

            string responseStatus = string.Empty;
            HttpStatusCode responseCode;

            // BadRequest skips matching entirely, so nothing is audited or sent to analytics for
            // such a request.
            if (requestedEmpty)
            {
                responseCode = HttpStatusCode.BadRequest;
                responseStatus = "Request is missing one of required fields (EntitlementIds[] or PackageEntitlementIds[])";
            }
            else
            {
                entitlementGroupsData = GetEntitlementGroups(validGroups,
                                                             request.EntitlementIds,
                                                             request.PackageEntitlementIds,
                                                             request.IncludeCustomData,
                                                             out freeEntitlementIds);

                // A request with any package ids is answered OK even when nothing matched, because
                // every unlicensed package id is already reported as free. For example,
                // EntitlementIds {"x"} with no matching group and no package ids gives NotFound.
                var packageIdsRequested = request.PackageEntitlementIds != null && request.PackageEntitlementIds.Any();
                if ((entitlementGroupsData.Count != 0 || freeEntitlementIds.Length != 0) || packageIdsRequested)
                {
                    responseCode = HttpStatusCode.OK;
                }
                else
                {
                    responseCode = HttpStatusCode.NotFound;
                }

                // The message is also set for NotFound, where it reads "Found 0 entitlement groups
                // and 0 free entitlements ...".
                responseStatus = $"Found {entitlementGroupsData.Count} entitlement groups and {freeEntitlementIds.Length} free entitlements matching requested entitlement ids";
            }

            m_Logger.LogInformation("Finished handling EntitlementDetails request");

            // Empty collections are sent as null rather than as empty arrays.
            return new EntitlementDetailsResponse
            {
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus,
                EntitlementGroups = entitlementGroupsData.Count == 0 ? null : entitlementGroupsData,
                FreeEntitlementIds = freeEntitlementIds.Length == 0 ? null : freeEntitlementIds
            };
        }

        /// <summary>
        /// Builds the matched group list and the free package ids, and as a side effect audits
        /// every requested id and sends the audit items to analytics. Null id sets are treated as
        /// empty.
        /// </summary>
        private List<EntitlementDetailsGroupData> GetEntitlementGroups(IEnumerable<IEntitlementGroup> validGroups, ISet<string> entitlementIds, ISet<string> packageEntitlementIds, bool includeCustomData, out string[] freeEntitlementIds)
        {
            entitlementIds ??= new HashSet<string>();
            packageEntitlementIds ??= new HashSet<string>();

            m_Logger.LogDebug("Request entitlementIds: \"{EntitlementIds}\"", string.Join(',', entitlementIds));
            m_Logger.LogDebug("Request packageEntitlementIds: \"{PackageEntitlementIds}\"", string.Join(',', packageEntitlementIds));
            m_Logger.LogDebug("Request includeCustomData: {IncludeCustomData}", includeCustomData);

            // Regular ids start as failed audit items, and Result becomes true only if some valid
            // group contains the id.
            var auditCollector = entitlementIds.Select(e => new AuditItem(e) {IsLicensedPackage = false, Result = false}).ToList();
            var result = new List<EntitlementDetailsGroupData>();

            // Given no entitlement / package ids there is no reason to continue. Relevant to prevent invalid response to EntitlementDetails rest request.
            if (!entitlementIds.Any() && !packageEntitlementIds.Any())
            {
                m_Logger.LogWarning("EntitlementIds and PackageEntitlementIds are empty");
                freeEntitlementIds = Array.Empty<string>();
                return result;
            }

            // Licensed package ids must still be found in a group like regular ids, while the rest
            // are returned as free and audited as granted at once. For example, package ids
            // {"a","b"} with only "a" licensed give licensedPackageIds ["a"] and
            // freeEntitlementIds ["b"].
            var licensedPackageIds = packageEntitlementIds.Where(e => m_PackageEnforcer.IsPackageLicensed(e)).ToList();
            auditCollector.AddRange(licensedPackageIds.Select(e => new AuditItem(e) {IsLicensedPackage = true, Result = false}).ToList());
            freeEntitlementIds = packageEntitlementIds.Except(licensedPackageIds).ToArray();
            auditCollector.AddRange(freeEntitlementIds.Select(e => new AuditItem(e) {IsLicensedPackage = false, Result = true}).ToList());

            foreach (var group in validGroups)
            {
                // Both queries are deferred and are run again by Any and by Union below.
                // CustomData carries the inner XML only when the caller asked for custom data.
                var packageEntitlements = group.Entitlements.Where(x => licensedPackageIds.Contains(x.Identifier))
                    .Select(e => new EntitlementInfo
                    {
                        EntitlementId = e.Identifier,
                        Count = e.Count,
                        CustomData = includeCustomData ? e.CustomData?.InnerXml : null,
                        IsPackage = true
                    });

                var regularEntitlements = group.Entitlements.Where(x => entitlementIds.Contains(x.Identifier))
                    .Select(e => new EntitlementInfo
                    {
                        EntitlementId = e.Identifier,
                        Count = e.Count,
                        CustomData = includeCustomData ? e.CustomData?.InnerXml : null,
                        IsPackage = false
                    });

                // Groups with no matching entitlement are left out of the result.
                if (regularEntitlements.Any() || packageEntitlements.Any())
                {
                    // Expiration is in Unix milliseconds, or null when the group has no ValidTo.
                    var expirationMs = GetTimeMilliseconds(group.ValidTo);
                    var matchedEntitlements = regularEntitlements.Union(packageEntitlements).ToList();
                    result.Add(new EntitlementDetailsGroupData
                    {
                        EntitlementGroupId = group.Identifier,
                        EntitlementGroupIdHash = group.IdentifierHash,
                        Expiration = expirationMs,
                        ProductName = group.ProductName,
                        LicenseType = group.LicenseType?.ToString("G"),
                        MatchedEntitlements = matchedEntitlements
                    });

                    // For each matched entitlement, the first audit item with the same id gets
                    // this group and Result true. When an id is both a regular id and a licensed
                    // package id, the regular item was added first and is the one updated. When
                    // several groups match, the group processed last is recorded.
                    foreach (var entitlementInfo in matchedEntitlements.Select(entitlementInfo => auditCollector.Where(a => a.EntitlementIdentifier == entitlementInfo.EntitlementId))) 
                    {
                        entitlementInfo.First().EntitlementGroupIdentifier = group.Identifier;
                        entitlementInfo.First().Result = true;
                    }
                }
            }

            // Every item is audited, matched or not.
            foreach (var item in auditCollector)
            {
                m_AuditService.AuditEntitlementRequest(m_ContextProvider, m_PipeContext, item.EntitlementIdentifier, item.IsLicensedPackage, item.Result, item.EntitlementGroupIdentifier);
            }

            SendEntitlementGrantAnalytics(auditCollector);

            return result;
        }

        /// <summary>
        /// The cast to DateTimeOffset follows DateTime.Kind: a Utc value keeps offset zero, while a
        /// Local or Unspecified value is read as local time. For example, 1970-01-01T00:00:01Z
        /// gives 1000.
        /// </summary>
        private static long? GetTimeMilliseconds(DateTime? inputDateTime)
        {
            return inputDateTime == null ? default(long?) : ((DateTimeOffset)inputDateTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Forwards all audit items, together with the pipe context's EntitlementGrantCache, to
        /// LicensingClientAnalytics.
        /// </summary>
        private void SendEntitlementGrantAnalytics(IEnumerable<AuditItem> auditItems)
        {
            LicensingClientAnalytics.SendNewEntitlementGrants(m_PipeContext.EntitlementGrantCache, auditItems);
        }
    }
}
