#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// One changed entitlement group; UpdateType and Reason are the change type and reason names.
    /// </summary>
    public class LicenseUpdateNotificationDetails
    {
        public string EntitlementGroupId { get; set; }
        public string ProductName { get; set; }
        public string UpdateType { get; set; }
        public string Reason { get; set; }
    }
}
