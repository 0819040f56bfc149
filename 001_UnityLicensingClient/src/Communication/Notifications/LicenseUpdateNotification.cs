#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Sent when entitlement groups were added, changed or removed.
    /// </summary>
    public class LicenseUpdateNotification : Notification<LicenseUpdateNotificationDetails[]>
    {
    }
}
