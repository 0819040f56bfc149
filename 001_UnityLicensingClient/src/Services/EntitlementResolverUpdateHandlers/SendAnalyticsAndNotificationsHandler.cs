/*
 * Turns each batch of entitlement group changes into analytics events and user notifications.
 * Every group in every change is checked. Reasons accepted by ShouldSendAnalytics send a load
 * event, plus binding-error analytics when the group has invalid bindings. A Pro group that
 * expired or was terminated is collected as an expired notice, and reasons accepted by
 * ShouldSendLicenseUpdateNotification as an update notice. Collected notices go out afterwards in
 * at most two notifications on a background task, so Handle returns before they are sent.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Notifications;

namespace Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;

public class SendAnalyticsAndNotificationsHandler : IEntitlementResolverProviderUpdateHandler
{
    private readonly IContextValidator m_ContextValidator;
    private readonly INotificationHub m_NotificationHub;
    private readonly ILogger m_Logger;

    public SendAnalyticsAndNotificationsHandler(IContextValidator contextValidator, INotificationHub notificationHub, ILogger<SendAnalyticsAndNotificationsHandler> logger)
    {
        m_ContextValidator = contextValidator;
        m_NotificationHub = notificationHub;
        m_Logger = logger;
    }
    public Task Handle(IEntitlementResolverProvider entitlementResolverProvider, IList<EntitlementGroupChangeDetails> changes)
    {
        var updateNotificationDetails = new List<LicenseUpdateNotificationDetails>();
        var licenseExpiredNotificationDetails = new List<LicenseExpiredNotificationDetails>();

        foreach (var change in changes)
        {
            foreach (var entitlementGroup in change.EntitlementGroups)
            {
                // Analytics and notifications are decided independently, so one group can produce
                // both an event and a notice. For example, ValidationErrorsModified sends no
                // analytics but still queues an update notice.
                if (ShouldSendAnalytics(change))
                {
                    // A null ValidationErrors list counts as having no binding error. Binding
                    // analytics are sent only when the context validator reports the context as
                    // invalid or flags NoLicenseContextKeySupported.
                    if (entitlementGroup.ValidationErrors?.Contains(EntitlementGroupError.LicenseInvalidBindings) ?? false)
                    {
                        var contextValidation = m_ContextValidator.GetContextValidation(entitlementGroup);
                        if (contextValidation.NoLicenseContextKeySupported || !contextValidation.IsValid)
                        {
                            LicensingClientAnalytics.SendBindingErrors(contextValidation);
                        }
                    }
                    LicensingClientAnalytics.SendEntitlementGroupLoadedEvent(entitlementGroup, change.ChangeReason);
                }

                // The expired check takes precedence through else-if. For example, a Pro group
                // with EntitlementGroupEndDateExpired gets only an expired notice, while a non-Pro
                // group with the same reason gets neither, because that reason is not in the
                // update list.
                if (ShouldSendLicenseExpiredNotification(change.ChangeReason, entitlementGroup.LicenseType))
                {
                    // EndDate takes ValidTo for an end-date expiry and UpdateDate for a
                    // termination; if the chosen date is null, EndDate stays null. The "G" format
                    // writes the enum member name as the reason.
                    licenseExpiredNotificationDetails.Add(new LicenseExpiredNotificationDetails
                    {
                        EntitlementGroupId = entitlementGroup.Identifier,
                        ProductName = entitlementGroup.ProductName,
                        Reason = change.ChangeReason.ToString("G"),
                        EndDate = change.ChangeReason == EntitlementGroupChangeReason.EntitlementGroupEndDateExpired
                            ? entitlementGroup.ValidTo?.ToIso()
                            : entitlementGroup.UpdateDate?.ToIso()
                    });
                }
                else if (ShouldSendLicenseUpdateNotification(change))
                {
                    updateNotificationDetails.Add(new LicenseUpdateNotificationDetails
                    {
                        EntitlementGroupId = entitlementGroup.Identifier,
                        ProductName = entitlementGroup.ProductName,
                        UpdateType = change.ChangeType.ToString("G"),
                        Reason = change.ChangeReason.ToString("G"),
                    });
                }
            }
        }

        // Nothing is scheduled when both lists are empty, so changes with no notifiable reason
        // start no background task.
        if (updateNotificationDetails.Any() || licenseExpiredNotificationDetails.Any())
        {
            // The task is discarded rather than awaited, so the caller of Handle does not observe
            // its outcome. The lists are captured by the closure and are not modified afterwards
            // on this path.
            _ = Task.Run(() =>
            {
                // The null check runs inside the task, so a missing hub is only logged and every
                // collected notice is dropped.
                if (m_NotificationHub == null)
                {
                    m_Logger.LogWarning("Notifications hub is not initialized. LicenseUpdateNotification notification will not be sent.");
                    return;
                }

                if (updateNotificationDetails.Any())
                {
                    m_NotificationHub.SendNotification(new LicenseUpdateNotification { Details = updateNotificationDetails.ToArray() });
                }

                if (licenseExpiredNotificationDetails.Any())
                {
                    m_NotificationHub.SendNotification(new LicenseExpiredNotification
                    {
                        Details = licenseExpiredNotificationDetails.ToArray()
                    });
                }
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// FirstLoad counts as an analytics reason, while ValidationErrorsModified and any reason not
    /// listed return false.
    /// </summary>
    private static bool ShouldSendAnalytics(EntitlementGroupChangeDetails entitlementGroupChangeDetails)
    {
        switch (entitlementGroupChangeDetails.ChangeReason)
        {
            case EntitlementGroupChangeReason.EntitlementGroupAdded:
            case EntitlementGroupChangeReason.EntitlementGroupBorrowed:
            case EntitlementGroupChangeReason.EntitlementGroupDataUpdated:
            case EntitlementGroupChangeReason.EntitlementGroupErrorChanged:
            case EntitlementGroupChangeReason.EntitlementGroupRemoved:
            case EntitlementGroupChangeReason.EntitlementGroupTerminated:
            case EntitlementGroupChangeReason.MachineBindingsDataUpdated:
            case EntitlementGroupChangeReason.EntitlementGroupStartDateElapsed:
            case EntitlementGroupChangeReason.EntitlementGroupEndDateExpired:
            case EntitlementGroupChangeReason.FirstLoad:
                return true;
            default:
                return false;
        }
    }

    private static bool ShouldSendLicenseUpdateNotification(EntitlementGroupChangeDetails changeDetails)
    {
        return changeDetails.ChangeReason switch
        {
            EntitlementGroupChangeReason.EntitlementGroupStartDateElapsed => true,
            EntitlementGroupChangeReason.MachineBindingsDataUpdated => true,
            EntitlementGroupChangeReason.EntitlementGroupDataUpdated =>true,
            EntitlementGroupChangeReason.EntitlementGroupErrorChanged => true,
            EntitlementGroupChangeReason.ValidationErrorsModified => true,
            _ => false
        };
    }

    /// <summary>
    /// LicenseType is nullable, and a null type never equals Pro, so such groups never produce an
    /// expired notice.
    /// </summary>
    private static bool ShouldSendLicenseExpiredNotification(EntitlementGroupChangeReason changeReason, LicenseType? licenseType)
    {
        return (changeReason == EntitlementGroupChangeReason.EntitlementGroupEndDateExpired ||
                changeReason == EntitlementGroupChangeReason.EntitlementGroupTerminated) &&
               licenseType == LicenseType.Pro;
    }
}
