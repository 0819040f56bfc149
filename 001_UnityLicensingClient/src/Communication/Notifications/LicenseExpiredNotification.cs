#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Sent when entitlement groups stopped being valid.
    /// </summary>
    public class LicenseExpiredNotification : Notification<LicenseExpiredNotificationDetails[]>
    {
    }
}
