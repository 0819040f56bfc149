#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Sent ahead of the date when licenses can no longer be used without refreshing them online.
    /// </summary>
    public class LicenseOfflineValidityEndingNotification : Notification<LicenseOfflineValidityEndingNotificationDetails[]>
    {
    }
}
