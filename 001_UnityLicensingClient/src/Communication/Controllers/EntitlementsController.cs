/*
 * Answers an entitlements request with a map from entitlement id to the id of the first valid
 * group holding it, or to a status string for package ids that are not looked up. Requested ids
 * are lowercased and may end in ".*" to match every id under that prefix. A missing or empty list
 * instead returns all entitlements from valid groups. Each requested id that reaches group
 * matching becomes an audit item, and the audit items are written through a composite context
 * provider and then passed to analytics. Groups are read only after the resolver's first load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class EntitlementsController : Controller<EntitlementsRequest>
    {
        private readonly IPipeContext m_PipeContext;
        /// <summary>
        /// Combines the injected entitlement context provider with the pipe context, which is also
        /// a context provider, and is used only for auditing.
        /// </summary>
        private readonly CompositeContextProvider m_CompositeContextsProvider;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IPackageEnforcer m_PackageEnforcer;
        private readonly IAuditService m_AuditService;

        public EntitlementsController(IPipeContext pipeContext,
            IEntitlementResolverProvider entitlementResolverProvider,
            IContextProvider entitlementContextProvider,
            IPackageEnforcer packageEnforcer,
            IAuditService auditService)
        {
            m_PipeContext = pipeContext;
            m_CompositeContextsProvider = new CompositeContextProvider();
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_PackageEnforcer = packageEnforcer;
            m_AuditService = auditService;
            // The children are added in this order: the entitlement context provider, then the
            // pipe context.
            m_CompositeContextsProvider.ChildProviders.Add(entitlementContextProvider);
            m_CompositeContextsProvider.ChildProviders.Add(m_PipeContext);
        }

        public override Response HandleRequest(EntitlementsRequest request, CancellationToken cancellationToken)
        {
            m_EntitlementResolverProvider.WaitForFirstLoad().WaitSync();

            var currentTime = DateTime.UtcNow;

            var validGroups = m_EntitlementResolverProvider.Resolver?.GetAllEntitlementGroupsValidInContext().Where(group => group.IsValidAt(currentTime)).ToList() ?? new List<IEntitlementGroup>();

            var auditCollector = new List<AuditItem>();
            // Values are group ids or status strings. Keys are compared with the invariant
            // culture, and the first value stored for a key is kept.
            var entitlements = new Dictionary<string, string>(StringComparer.InvariantCulture);

            //request specific entitlements with ids given in request
            if (request.Entitlements != null && request.Entitlements.Any())
            {
                foreach (var requestedEntitlement in request.Entitlements)
                {
                    if (string.IsNullOrWhiteSpace(requestedEntitlement))
                    {
                        // One blank id fails the whole request with 400, before anything is
                        // audited.
                        throw new ApiException(400, "Invalid entitlement requested (null or empty)");
                    }

                    var auditItem = new AuditItem(requestedEntitlement);

                    // Lowercasing makes matching case-insensitive, so keys on this path come back
                    // lowercased.
                    var requestedId = requestedEntitlement.ToLower();
                    var wildcardIndex = requestedId.IndexOf('*');
                    var wildcardDetected = false;

                    if (wildcardIndex >= 0)
                    {
                        // The wildcard must be the last character, preceded by '.', and not the
                        // whole id. The length check runs first so that "*" alone never reads
                        // index -1. For example, "com.x.*" passes, while "*", "com.x*" and
                        // "com.*.y" throw.
                        if (requestedId.Length == 1 || wildcardIndex != requestedId.Length - 1 || requestedId[wildcardIndex - 1] != '.')
                        {
                            throw new ApiException(400, $"Invalid entitlement requested: {requestedEntitlement}. Wildcard must follow '.' character");
                        }

                        // Drops the ".*", so "com.x.*" becomes "com.x", which matches itself
                        // exactly and any id starting with "com.x.".
                        requestedId = requestedId.Substring(0, wildcardIndex - 1);
                        wildcardDetected = true;
                    }

                    // Special check for Package entitlements.
                    if (!m_EntitlementResolverProvider.Resolver.IsProductEntitlement(requestedId) && !wildcardDetected)
                    {
                        // Ids that are not product entitlements go through the package checks.
                        // Without an initialized enforcer they get a status string instead of a
                        // group, and because of continue no audit item is recorded.
                        if (m_PackageEnforcer == null || !m_PackageEnforcer.IsInitialized)
                        {
                            entitlements.TryAdd(requestedId, "PackageEnforcerNotInitialized");
                            continue;
                        }

                        // The same skip applies when the pipe context has EnablePacl off. Only
                        // licensed package ids go on to group matching, and they are audited as
                        // licensed packages.
                        if (!m_PipeContext.EnablePacl || !m_PackageEnforcer.IsPackageLicensed(requestedId))
                        {
                            entitlements.TryAdd(requestedId, "PackageEntitlementsNotRequired");
                            continue;
                        }

                        auditItem.IsLicensedPackage = true;
                    }

                    foreach (var group in validGroups)
                    {
                        foreach (var entitlement in group.Entitlements)
                        {
                            // Lowercased to compare with requestedId. An id already in the map is
                            // skipped, so the first valid group wins, including for ids stored by
                            // an earlier requested id.
                            var entitlementId = entitlement.Identifier.ToLower();

                            if (entitlements.ContainsKey(entitlementId))
                            {
                                continue;
                            }

                            if (entitlementId.Equals(requestedId, StringComparison.InvariantCulture))
                            {
                                entitlements.Add(entitlementId, group.Identifier);
                                auditItem.Result = true;
                                auditItem.EntitlementGroupIdentifier = group.Identifier;
                            }
                            else if (wildcardDetected && entitlementId.StartsWith(requestedId + "."))
                            {
                                entitlements.Add(entitlementId, group.Identifier);
                                auditItem.Result = true;
                                auditItem.EntitlementGroupIdentifier = group.Identifier;
                            }
                        }
                    }

                    auditCollector.Add(auditItem);
                }
            }
            //request all entitlements
            else
            {
                // On this path ids keep their original case, and the first group holding an id
                // wins.
                foreach (var group in validGroups)
                {
                    foreach (var entitlement in group.Entitlements)
                    {
                        var entitlementId = entitlement.Identifier;

                        if (!entitlements.ContainsKey(entitlementId))
                        {
                            entitlements.Add(entitlementId, group.Identifier);
                        }
                    }
                }

                // A single audit item stands for the whole request.
                auditCollector.Add(new AuditItem("**all**") {Result = true});
            }

            // Audits go through the composite provider, so both the entitlement context and the
            // pipe context are available to the audit service.
            foreach (var item in auditCollector)
            {
                m_AuditService.AuditEntitlementRequest(m_CompositeContextsProvider, m_PipeContext, item.EntitlementIdentifier, item.IsLicensedPackage, item.Result, item.EntitlementGroupIdentifier);
            }

            SendEntitlementGrantAnalytics(auditCollector);

            // Always 200, and the count includes status-string entries, not only ids mapped to a
            // group.
            return new EntitlementsResponse
            {
                ResponseCode = 200,
                ResponseStatus = $"Found {entitlements.Count} entitlements",
                Entitlements = entitlements
            };
        }

        private void SendEntitlementGrantAnalytics(IEnumerable<AuditItem> auditItems)
        {
            LicensingClientAnalytics.SendNewEntitlementGrants(m_PipeContext.EntitlementGrantCache, auditItems);
        }
    }
}
