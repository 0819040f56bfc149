using Unity.Licensing.Ipc.Messages;

#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Whether borrowing is possible, and for how many days at most.
    /// </summary>
    public class BorrowFeatureStatusNotificationDetails
    {
        public BorrowFeatureStatus Status { get; set; }
        public int MaxBorrowDurationDays { get; set; }
    }
}
