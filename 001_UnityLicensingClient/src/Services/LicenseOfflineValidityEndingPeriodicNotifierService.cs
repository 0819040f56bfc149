/*
 * Schedules and sends notifications warning that entitlement groups' offline validity is about to
 * end. An AsyncTimer repeatedly runs Execute, which rebuilds a map from notification instants to
 * entitlement groups, finds the nearest future instant and, if it is within one minute, waits,
 * sends one notification listing the groups due then, and returns the delay before the next run.
 * Notification instants come either from configured day intervals or from fixed day/hour cycles
 * counted back from each group's update date. Resolver changes that add or remove groups or change
 * end or update dates restart the timer, which Start must have created first, because the handler
 * subscribed in the constructor uses it directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Notifications;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services
{
    public class LicenseOfflineValidityEndingPeriodicNotifierService : ILicenseOfflineValidityEndingPeriodicNotifierService, IDisposable
    {
        private Microsoft.Extensions.Logging.ILogger<LicenseOfflineValidityEndingPeriodicNotifierService> m_Logger;
        private AsyncTimer m_AsyncTimer;
        private GetCurrentUtcDateTime m_CurrentUtcDateTime;
        private IEntitlementResolverProvider m_EntitlementResolverProvider;
        private INotificationHub m_NotificationHub;
        private LicensingServiceConfiguration m_LicensingServiceConfiguration;
        /// <summary>
        /// Rebuilt from scratch on each Execute; keys are notification instants, values the groups
        /// that share that instant.
        /// </summary>
        private Dictionary<DateTime, IList<IEntitlementGroup>> m_NotificationPerEntitlementGroups = new();
        /// <summary>
        /// Execute only waits and sends when the nearest notification is this close; otherwise it
        /// returns the gap minus this buffer, so the next run lands just before the instant.
        /// </summary>
        internal static TimeSpan BufferTimeBeforeExecuteNotification = TimeSpan.FromMinutes(1);
        internal static TimeSpan TimeBetweenLastNotificationAndUpdateDate = TimeSpan.FromHours(2);

        /// <summary>
        /// Each pair is (days before the update date, hour of day); the date is built at that hour
        /// with unspecified kind, which ToUniversalTime treats as local time.
        /// </summary>
        internal static IList<ValueTuple<int, int>> LongExpirationNotificationCycles = new List<(int days, int hour)>
        {
            (7, 11),
            (3, 12),
            (2, 13),
            (1, 14)
        };

        /// <summary>
        /// The last three pairs (3, 2 and 1 days), used when the validity window is seven days or
        /// shorter.
        /// </summary>
        internal static IList<ValueTuple<int, int>> ShortExpirationNotificationCycles = LongExpirationNotificationCycles.TakeLast(3).ToList();

        /// <summary>
        /// Delay returned when no future notification instant exists.
        /// </summary>
        internal static TimeSpan DefaultRetryTime = TimeSpan.FromMinutes(30);

        internal static List<EntitlementGroupChangeReason> UpdateReasonToRestart = new()
        {
            EntitlementGroupChangeReason.EntitlementGroupRemoved,
            EntitlementGroupChangeReason.EntitlementGroupAdded,
            EntitlementGroupChangeReason.EndDateModified,
            EntitlementGroupChangeReason.UpdateDateModified
        };
        internal const int DefaultNotificationHours = 8;

        public LicenseOfflineValidityEndingPeriodicNotifierService(GetCurrentUtcDateTime currentUtcDateTime, IEntitlementResolverProvider entitlementResolverProvider,
            INotificationHub notificationHub, ILogger<LicenseOfflineValidityEndingPeriodicNotifierService> logger, LicensingServiceConfiguration licensingServiceConfiguration)
        {
            m_CurrentUtcDateTime = currentUtcDateTime;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_NotificationHub = notificationHub;
            m_Logger = logger;
            m_LicensingServiceConfiguration = licensingServiceConfiguration;
            m_EntitlementResolverProvider.OnResolverChanged += OnEntitlementResolverUpdated;
        }

        public void Start()
        {
            m_Logger.LogDebug("start");
            m_AsyncTimer = new AsyncTimer(Execute);
            // First run happens one minute after start; later delays come from Execute's return
            // value.
            m_AsyncTimer.Start(TimeSpan.FromMinutes(1));
        }

        internal void OnEntitlementResolverUpdated(IList<EntitlementGroupChangeDetails> changes)
        {
            // Any one listed reason is enough; other change reasons leave the current schedule
            // running.
            if (changes.Select(c => c.ChangeReason).Intersect(UpdateReasonToRestart).Any())
            {
                m_Logger.LogInformation("OnEntitlementResolverUpdated, will restart timer");
                m_AsyncTimer.Restart();
            }
        }

        internal async Task<TimeSpan> Execute(CancellationToken cancellationToken)
        {
            m_Logger.LogDebug("execute");
            UpdateNotificationDays();
            var nearestExpirationToNotify = GetNextUpdateTime();
            if (nearestExpirationToNotify.HasValue && nearestExpirationToNotify.Value.timeUntilUpdate <= BufferTimeBeforeExecuteNotification)
            {
                // Waits out the remaining gap and then recomputes; since only keys after now
                // count, the returned delay points at the instant after the one just sent.
                await Delay(nearestExpirationToNotify.Value.timeUntilUpdate, cancellationToken);
                SendNotification(nearestExpirationToNotify.Value.updateDate);
                nearestExpirationToNotify = GetNextUpdateTime();
            }

            var nextUpdate = EnsureValidNextUpdate(nearestExpirationToNotify);
            m_Logger.LogInformation("Will execute periodic notification again in {NextUpdate}", nextUpdate);
            return nextUpdate;
        }

        internal TimeSpan EnsureValidNextUpdate((TimeSpan timeUntilUpdate, DateTime updateDate)? nearestExpirationToNotify)
        {
            if (!nearestExpirationToNotify.HasValue)
            {
                return DefaultRetryTime;
            }

            // Example: nearest instant 3 hours away gives 2h59m, so the next run starts inside the
            // buffer and takes the wait-and-send branch; a gap already within the buffer is
            // returned unchanged.
            return nearestExpirationToNotify.Value.timeUntilUpdate > BufferTimeBeforeExecuteNotification ? nearestExpirationToNotify.Value.timeUntilUpdate.Subtract(BufferTimeBeforeExecuteNotification) : nearestExpirationToNotify.Value.timeUntilUpdate;
        }

        internal void SendNotification(DateTime selectedDate)
        {
            // No groups for that instant means nothing is sent.
            if(!m_NotificationPerEntitlementGroups.TryGetValue(selectedDate, out var entitlementGroups))
            {
                return;
            }

            var entitlementList = string.Join(",", entitlementGroups.Select(x => x.Identifier));
            // Remaining time comes from the first group only and is used just for the log; each
            // detail carries its own update date.
            var remainingTime = entitlementGroups.First().UpdateDate!.Value - m_CurrentUtcDateTime();
            m_Logger.LogInformation("Send offline validity notification at {SelectedDate} for {RemainingTime} remaining time ({EntitlementGroupIds})", selectedDate, remainingTime, entitlementList);
            var notification = new LicenseOfflineValidityEndingNotification
            {
                Details = entitlementGroups.Select(x => new LicenseOfflineValidityEndingNotificationDetails { EndDate = x.UpdateDate!.Value.ToIso(), ProductName = x.ProductName, EntitlementGroupId = x.Identifier }).ToArray(),
            };
            m_NotificationHub.SendNotification(notification);
        }

        internal (TimeSpan timeUntilUpdate, DateTime updateDate)? GetNextUpdateTime()
        {
            var nowUtc = m_CurrentUtcDateTime();
            var date = GetNearestNotificationDate(nowUtc);
            return date == null ? null : (date.Value - nowUtc, date.Value);
        }

        internal DateTime? GetNearestNotificationDate(DateTime now)
        {
            // DefaultIfEmpty yields DateTime.MinValue when no key lies after now, which the next
            // line maps to null.
            var nearestNotificationDay = m_NotificationPerEntitlementGroups.Keys.Where(x => x > now).DefaultIfEmpty().Min();
            return nearestNotificationDay == default ? null : nearestNotificationDay;
        }

        internal void UpdateNotificationDays()
        {
            // Only assigned or borrowed groups without errors are considered.
            var entitlementGroupsWithUsedEntitlements = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails().Where(x => x.IsAssigned || x.IsBorrow).Where(x => !x.HasErrors);
            m_NotificationPerEntitlementGroups = new Dictionary<DateTime, IList<IEntitlementGroup>>();
            foreach (var entitlementGroup in entitlementGroupsWithUsedEntitlements)
            {
                if (!entitlementGroup.UpdateDate.HasValue)
                {
                    continue;
                }

                var endDate = entitlementGroup.ValidTo;
                // Groups whose update date equals their end date get no notifications.
                if (endDate.HasValue && endDate.Value.Equals(entitlementGroup.UpdateDate.Value))
                {
                    continue;
                }

                // Groups that compute the same instant share one key and so appear in one
                // notification.
                foreach (var notificationDate in GetExpirationNotificationDays(entitlementGroup.ValidFrom, entitlementGroup.UpdateDate!.Value))
                {
                    if (m_NotificationPerEntitlementGroups.ContainsKey(notificationDate))
                    {
                        m_NotificationPerEntitlementGroups[notificationDate].Add(entitlementGroup);
                    }
                    else
                    {
                        m_NotificationPerEntitlementGroups.Add(notificationDate, new List<IEntitlementGroup> { entitlementGroup });
                    }
                }
            }
        }

        internal IList<DateTime> GetExpirationNotificationDays(DateTime? startDay, DateTime licenseExpiration)
        {
            var configuredTimeToNotify = m_LicensingServiceConfiguration.OfflineValidityEndingNotificationIntervalDays;
            // A configured but empty list turns notifications off; null falls back to the built-in
            // cycles.
            if(configuredTimeToNotify is not null && !configuredTimeToNotify.Any())
            {
                return new List<DateTime>();
            }

            if (configuredTimeToNotify is not null)
            {
                // Whole-day entries get hours 8, 9, 10 and so on in list order, because the lambda
                // advances this captured counter once per whole-day entry; e.g. [7, 3, 0.5] gives
                // 7 days before at 08:00, 3 days before at 09:00, and exactly twelve hours before.
                var incrementalHours = DefaultNotificationHours;
                return configuredTimeToNotify.Select(daysBeforeUpdate =>
                {
                    if (daysBeforeUpdate % 1 == 0) // Is integer? Add precision and set correct time.
                    {
                        var expirationDay = licenseExpiration.AddDays(-daysBeforeUpdate);
                        return new DateTime(expirationDay.Year, expirationDay.Month, expirationDay.Day, incrementalHours++, 0, 0).ToUniversalTime();
                    }

                    // Fractional entries subtract exactly that span, keeping the update date's
                    // time of day.
                    var subtractInMilliseconds = TimeSpan.FromDays(daysBeforeUpdate).TotalMilliseconds;
                    return licenseExpiration.AddMilliseconds(-subtractInMilliseconds);
                }).ToList();
            }

            // Example: ValidFrom 5 days before the update date picks the short cycle (3, 2, 1 days
            // at 12, 13, 14 h); a null start or a longer span uses all four, starting 7 days
            // before at 11 h.
            var expirationNotificationCycles = (startDay != null && licenseExpiration - startDay <= TimeSpan.FromDays(7)) ? ShortExpirationNotificationCycles : LongExpirationNotificationCycles;
            return expirationNotificationCycles.Select(dayAndHour =>
            {
                var expirationDay = licenseExpiration.AddDays(-dayAndHour.Item1);
                return new DateTime(expirationDay.Year, expirationDay.Month, expirationDay.Day, dayAndHour.Item2, 0, 0).ToUniversalTime();
            }).ToList();
        }

        /// <summary>
        /// Virtual, so a subclass can replace the wait that Execute performs before sending.
        /// </summary>
        internal virtual Task Delay(TimeSpan time, CancellationToken token = default)
        {
            return Task.Delay(time, token);
        }

        public void Dispose()
        {
            // Null-conditional because Start may never have been called.
            m_AsyncTimer?.Dispose();
        }
    }
}
