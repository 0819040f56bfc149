/*
 * Turns the result of license file mapping into one composite resolver. The legacy ULF license
 * always yields a child resolver, even when absent. The newer license files pass through
 * caller-supplied filters, and only the survivors feed a UnityLicenseResolver, which is added only
 * if at least one survives. Entitlement groups rejected by the filters or by that resolver are
 * gathered into the caller's filteredOut list. Resolvers fetch IContextValidator through
 * ServiceLocator, so its provider must be set first.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Helpers
{
    internal static class ResolverBuilder
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(ResolverBuilder));

        public static IResolver BuildResolverFromMappingResult(LicenseFilesMapper.Result mapperResult, IList<Func<UnityLicense, Result>> filters, out List<IEntitlementGroup> filteredOut)
        {
            k_Log.Info("Rebuilding resolvers from local files");

            // A fresh list on each call, so the caller sees only groups rejected in this build.
            filteredOut = new List<IEntitlementGroup>();
            var stopwatch = Stopwatch.StartNew();
            var compositeResolver = new CompositeResolver();
            // The legacy license can be null. It's handled in the BuildLegacyResolver
            var legacyResolver = BuildLegacyResolver(mapperResult.UlfLicense);
            // The legacy resolver is always the first child of the composite.
            compositeResolver.ChildResolvers.Add(legacyResolver);

            // unityResolver can be null. If there aren't any license resolver.
            var unityResolver = BuildResolver(mapperResult.Licenses, filters, filteredOut);
            if (unityResolver != null)
            {
                compositeResolver.ChildResolvers.Add(unityResolver);
            }

            // Counts mapped files, not accepted ones: two licenses plus a ULF license log 3 even
            // if both licenses are rejected.
            k_Log.Info($"Processed {mapperResult.Licenses.Count + (mapperResult.UlfLicense == null ? 0 : 1)} license files in {stopwatch.Elapsed}");

            return compositeResolver;
        }

        public static UlfLicenseResolver BuildLegacyResolver(UlfLicense legacyLicense)
        {
            if (legacyLicense != null)
            {
                k_Log.Info("Processing legacy license " + legacyLicense.Path);
            }

            // Note: This handles legacyLicense being null as well. In that case the LegacyUnityLicenseResolver won't provide any entitlements.
            return new UlfLicenseResolver(legacyLicense, ServiceLocator.GetService<IContextValidator>());
        }   

        public static UnityLicenseResolver BuildResolver(IEnumerable<UnityLicense> licenses, IList<Func<UnityLicense, Result>> filters, List<IEntitlementGroup> filteredOut)
        {
            // filter out license files that don't pass the filters
            var validLicenses = new List<UnityLicense>();

            foreach (var unityLicense in licenses)
            {
                k_Log.Info("Processing license " + unityLicense.Path);

                // ToList runs every filter, so all failure reasons are gathered; an empty filter
                // list accepts every license.
                var filtersValidationResults = filters.Select(x => x(unityLicense)).ToList();

                if (filtersValidationResults.All(x => x.Success))
                {
                    validLicenses.Add(unityLicense);
                }
                else
                {
                    var errors = filtersValidationResults.Where(x => !x.Success).Select(x => x.Error).ToList();
                    AddValidationErrorToEntitlementGroup(unityLicense, errors);
                    // Every group of a rejected license counts as filtered out, after being tagged
                    // with the errors.
                    filteredOut.AddRange(unityLicense.EntitlementGroups);
                    k_Log.Info("Ignoring license: this license does not contain any currently valid entitlement nor any revocation");
                    k_Log.Info("Reasons: " + string.Join('\n', errors));
                }
            }

            // Check for the case where there are no valid unity license files
            if (validLicenses.Count == 0)
            {
                k_Log.Debug("Found no valid unity license files, skipping UnityLicenseResolver");
                // If there are no licenses no need to create a unity license resolver
                return null;
            }

            var unityResolver = new UnityLicenseResolver(NullLogger<UnityLicenseResolver>.Instance, validLicenses, ServiceLocator.GetService<IContextValidator>());
            // Groups that the resolver itself rejects from passing licenses are appended too.
            filteredOut.AddRange(unityResolver.FilteredOutEntitlementGroups);

            return unityResolver;
        }

        private static void AddValidationErrorToEntitlementGroup(UnityLicense license, List<string> errors)
        {
            foreach (var entitlementGroup in license.EntitlementGroups)
            {
                foreach (var error  in errors)
                {
                    // When an error string is not an EntitlementGroupError name, parsedError keeps
                    // the enum's default value and is still added, so each group gets one entry
                    // per error.
                    Enum.TryParse<EntitlementGroupError>(error, out var parsedError);
                    entitlementGroup.ValidationErrors.Add(parsedError);
                }
            }
        }
    }
}
