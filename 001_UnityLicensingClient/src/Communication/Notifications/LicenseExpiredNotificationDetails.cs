#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// One expired entitlement group; EndDate is ISO text.
    /// </summary>
    public class LicenseExpiredNotificationDetails
    {
        public string EntitlementGroupId { get; set; }
        public string ProductName { get; set; }
        public string Reason { get; set; }
        public string EndDate { get; set; }
    }
}
