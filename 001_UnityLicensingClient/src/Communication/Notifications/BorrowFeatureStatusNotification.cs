#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Sent when the borrow feature status changes, and to each client as it connects.
    /// </summary>
    public class BorrowFeatureStatusNotification : Notification<BorrowFeatureStatusNotificationDetails>
    {
    }
}
