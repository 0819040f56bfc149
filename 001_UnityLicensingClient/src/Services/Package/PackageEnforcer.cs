/*
 * Answers whether a package id is licensed, using a set of ids that only grows. The constructor
 * seeds the set from the cached local access control list. StartPeriodicUpdates arms a one-shot
 * timer, and each callback fetches the remote list and adds its ids to the set. The callback then
 * rearms the timer with the delay UpdateRemotePackages returns: the full interval after a success,
 * or a short, growing backoff after a failure. The set is shared between the timer thread and
 * readers, so a reader-writer lock guards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Keeps a growing set of licensed package ids. It is seeded from the local package access
    /// control list and widened by periodic remote refreshes.
    /// </summary>
    public sealed class PackageEnforcer : IPackageEnforcer
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(PackageEnforcer));

        private readonly IPackageService m_PackageService;
        private readonly PackageServiceConfiguration m_PackageServiceConfiguration;
        private readonly Timer m_RemotePackagesTimer;
        private readonly ReaderWriterLockSlim m_Lock;

        /// <summary>
        /// Ids are only ever added, so a package dropped from a later remote list stays licensed
        /// for the life of this instance.
        /// </summary>
        private readonly ISet<string> m_EnforcedPackages;
        /// <summary>
        /// Counts consecutive failed remote fetches; it is reset on success and once it passes the
        /// configured retry count.
        /// </summary>
        private int m_RetryCount;
        private bool m_TimerStarted;

        public PackageEnforcer(IPackageService packageService,
            PackageServiceConfiguration packageServiceConfiguration)
        {
            m_PackageService = packageService ?? throw new ArgumentNullException(nameof(packageService));
            m_PackageServiceConfiguration = packageServiceConfiguration ??
                                            throw new ArgumentNullException(nameof(packageServiceConfiguration));
            m_RemotePackagesTimer = new Timer(TimerHandler);
            m_Lock = new ReaderWriterLockSlim();

            // A missing local list (null) leaves the set empty, so IsInitialized stays false until
            // a remote fetch succeeds.
            m_EnforcedPackages = m_PackageService
                                     .GetLocalPackageAccessControlList()
                                     ?.LicensedPackages
                                     .Select(p => p.Id)
                                     .ToHashSet() ??
                                 new HashSet<string>();

            m_RetryCount = 0;
        }

        public void Dispose()
        {
            StopPeriodicUpdates();

            // The enforcer disposes the package service it was given, so that service must not be
            // used after this.
            m_PackageService?.Dispose();

            m_RemotePackagesTimer?.Dispose();
            m_Lock?.Dispose();
        }

        /// <summary>
        /// True once at least one licensed id is known, whether from the local list or a remote
        /// refresh.
        /// </summary>
        public bool IsInitialized => m_EnforcedPackages.Count > 0;

        public bool IsPackageLicensed(string packageId)
        {
            try
            {
                m_Lock.EnterReadLock();
                return m_EnforcedPackages.Contains(packageId);
            }
            finally
            {
                m_Lock.ExitReadLock();
            }
        }

        public void StartPeriodicUpdates()
        {
            if (m_TimerStarted)
                return;

            // A due time of 0 with an infinite period runs one callback at once; the handler
            // rearms the timer itself after each update, so callbacks do not overlap.
            m_RemotePackagesTimer.Change(0, Timeout.Infinite);
            m_TimerStarted = true;
        }

        public void StopPeriodicUpdates()
        {
            if (!m_TimerStarted)
                return;

            m_RemotePackagesTimer.Change(Timeout.Infinite, Timeout.Infinite);
            m_TimerStarted = false;
        }

        private async void TimerHandler(object obj)
        {
            // A callback already queued when the timer was stopped returns without fetching.
            if (!m_TimerStarted)
                return;

            var nextTimeSpan = await UpdateRemotePackages().ConfigureAwait(false);
            m_RemotePackagesTimer.Change(nextTimeSpan, Timeout.InfiniteTimeSpan);
        }

        internal async Task<TimeSpan> UpdateRemotePackages()
        {
            k_Log.Info("Trying to update package entitlements file");
            var nextUpdate = m_PackageServiceConfiguration.PackageEntitlementsUpdateInterval;

            var packageEntitlements = await m_PackageService
                                            .FindRemotePackageAccessControlList(CancellationToken.None, false)
                                            .ConfigureAwait(false);
            // A null list counts as a failed fetch and leaves the set unchanged.
            if (packageEntitlements == null)
            {
                ++m_RetryCount;
                var maxRetries = m_PackageServiceConfiguration.PackageEntitlementsUpdateRetryCount;
                // With a retry count of 3, failures 1 to 3 use the backoff below; the fourth
                // failure waits the full interval and starts the count over.
                if (m_RetryCount > maxRetries)
                {
                    k_Log.Error(
                        $"Failed to update package entitlements file after {m_RetryCount} tries. Will retry in {nextUpdate.TotalHours:F2} hours.");
                    m_RetryCount = 0;
                }
                else
                {
                    // This is exponential backoff in minutes: attempt 1 waits 0.6*2-1 = 0.2,
                    // attempt 2 waits 1.4, and attempt 3 waits 3.8.
                    nextUpdate = TimeSpan.FromMinutes(0.6f * Math.Pow(2, m_RetryCount) - 1);
                    k_Log.Error(
                        $"Failed to update package entitlements file (attempt {m_RetryCount}/{maxRetries}. Will retry in {nextUpdate.TotalMinutes:F2} minutes.");
                }
            }
            else
            {
                var retryAttempts = m_RetryCount > 1 ? $" after {m_RetryCount} tries" : string.Empty;
                k_Log.Info(
                    $"Successfully updated package entitlements file{retryAttempts}. Next update in {nextUpdate.TotalHours:F2} hours.");
                m_RetryCount = 0;

                try
                {
                    m_Lock.EnterWriteLock();
                    // The union runs under the write lock, so IsPackageLicensed never reads the
                    // set while it is changing.
                    m_EnforcedPackages.UnionWith(packageEntitlements.LicensedPackages.Select(p => p.Id));
                }
                finally
                {
                    m_Lock.ExitWriteLock();
                }
            }

            return nextUpdate;
        }
    }
}
