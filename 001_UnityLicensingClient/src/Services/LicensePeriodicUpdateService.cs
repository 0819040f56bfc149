/*
 * Periodically refreshes the ULF and entitlement license files and then rebuilds the entitlement
 * resolver. StartLicenseWatch creates an AsyncTimer that runs UpdateLicenses, first after the
 * delay from GetNextUpdateTime; each run returns its next delay the same way. That delay reaches
 * the earliest of the configured interval and the update or end dates of floating and
 * hard-floating groups that fall before the interval ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services
{
    internal class LicensePeriodicUpdateService : ILicensePeriodicUpdateService, IDisposable
    {
        private readonly ILogger<LicensePeriodicUpdateService> m_Logger;
        private ILicensingClientConfiguration m_Configuration;
        private IEntitlementResolverProvider m_ResolverProvider;
        private IGenesisLicensingService m_GenesisLicensingService;
        private AsyncTimer? m_WatchLicenseTimer;

        public LicensePeriodicUpdateService(
            ILogger<LicensePeriodicUpdateService> logger,
            ILicensingClientConfiguration clientConfiguration,
            IEntitlementResolverProvider resolverProvider,
            IGenesisLicensingService genesisLicensingService)
        {
            m_ResolverProvider = resolverProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_Logger = logger;
            m_Configuration = clientConfiguration;
        }

        public void StartLicenseWatch()
        {
            m_WatchLicenseTimer = new AsyncTimer(UpdateLicenses);
            m_WatchLicenseTimer.Start(GetNextUpdateTime());
        }

        internal async Task<TimeSpan> UpdateLicenses(CancellationToken ct)
        {
            m_Logger.LogInformation("Licenses periodic update");
            m_Logger.LogInformation("Updating ULF and/or Entitlement license files...");
            // The lock, tagged with the update-operation source, is held until the method returns,
            // covering both file updates and the resolver rebuild.
            using var fileWatcherLock = m_ResolverProvider.LockFileWatcher(UpdateResolverSource.UpdateLicenseOperation);
            // Both updates start at once and run concurrently; one failing does not stop the
            // other.
            Task<Result>[] updateLicenseTasks =
            {
                UpdateUlfLicenseFile(ct),
                UpdateEntitlementLicenseFile(ct),
            };

            var updateResults = await Task.WhenAll(updateLicenseTasks);
            // The resolver rebuild below does not depend on this call's return value.
            updateResults.AnySuccess("Could not update any license file");

            // Rebuild errors are logged, not thrown, and the next update is still scheduled.
            var updateResolverResult = m_ResolverProvider.UpdateResolver(null, null, UpdateResolverSource.UpdateLicenseOperation);
            if (!updateResolverResult.Success)
            {
                m_Logger.LogError("Could not update licensing resolver. Details: {Error}", updateResolverResult.Error);
            }
            else
            {
                m_Logger.LogInformation("Update completed");
            }

            var nextUpdateTime = GetNextUpdateTime();
            m_Logger.LogInformation("Next licenses periodic update in: {NextUpdateTime}", nextUpdateTime);

            return nextUpdateTime;
        }

        internal TimeSpan GetNextUpdateTime()
        {
            var now = DateTime.UtcNow;
            // The configured interval is always a candidate and also the upper bound, so the
            // result never exceeds it.
            var defaultConfiguredNextUpdate = now.Add(m_Configuration.LicenseUpdateInterval);
            var dates = new List<DateTime?> { defaultConfiguredNextUpdate };
            // A null provider or resolver leaves only the configured interval as a candidate.
            var entitlementGroups = m_ResolverProvider?.Resolver?.GetAllEntitlementGroupsValidInContext();
            
            if (entitlementGroups != null)
            {
                FillAvailableDatesFromEntitlementGroups(entitlementGroups.Where(gr => gr.LicenseType == LicenseType.Floating), dates);
                FillAvailableDatesFromEntitlementGroups(entitlementGroups.Where(gr => gr.LicenseType == LicenseType.HardFloating), dates);
            }

            // Example: with a 24 h interval and a floating group updating in 6 h and ending in 30
            // h, the result is 6 h; the 30 h date lies past the interval and is dropped, as are
            // past and null dates.
            return dates.Where(x => x.HasValue)
                        .Where(x => x.Value > now)
                        .Where(x => x.Value <= defaultConfiguredNextUpdate)
                        .OrderBy(x => x.Value)
                        .FirstOrDefault()!.Value - now;
        }

        public void Dispose()
        {
            m_WatchLicenseTimer?.Dispose();
        }

        private async Task<Result> UpdateEntitlementLicenseFile(CancellationToken ct = default)
        {
            Result updateResult;

            const string SpanAction = nameof(UpdateEntitlementLicenseFile);
            // The analytics span wraps only the service call and receives its result before being
            // disposed.
            using (var span = LicensingClientAnalytics.BackgroundProcessSpan(nameof(LicensePeriodicUpdateService), SpanAction))
            {
                updateResult = await m_GenesisLicensingService.UpdateEntitlementLicenseFile(ct);
                span.SetExecutionResult(updateResult);
            }

            return updateResult;
        }

        private async Task<Result> UpdateUlfLicenseFile(CancellationToken ct = default)
        {
            Result updateResult;

            // Without a ULF file on disk the method returns a failed result instead of calling the
            // service.
            if (File.Exists(UnityPaths.UlfLicensePath))
            {
                const string SpanAction = nameof(UpdateUlfLicenseFile);
                using (var span = LicensingClientAnalytics.BackgroundProcessSpan(nameof(LicensePeriodicUpdateService), SpanAction))
                {
                    updateResult = await m_GenesisLicensingService.UpdateUlfLicense(ct);
                    span.SetExecutionResult(updateResult);
                }
            }
            else
            {
                updateResult = Result.Fail("No ULF license found.");
            }

            return updateResult;
        }

        private List<IEntitlementGroup> GetEntitlementGroupsByType(LicenseType licenseType) => m_ResolverProvider?.Resolver?.GetAllEntitlementGroupsValidInContextByType(licenseType)?.ToList() ?? new List<IEntitlementGroup>();

        private static void FillAvailableDatesFromEntitlementGroups(IEnumerable<IEntitlementGroup> entitlementGroups, List<DateTime?> dates)
        {
            if (entitlementGroups.Any())
            {
                // Both the update date and the end date of each group become candidates; null
                // values are filtered out by GetNextUpdateTime.
                dates.AddRange(entitlementGroups.SelectMany(x => new[] { x.UpdateDate, x.ValidTo }));
            }
        }
    }
}
