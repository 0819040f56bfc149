#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// One group whose offline validity ends; EndDate is ISO text.
    /// </summary>
    public class LicenseOfflineValidityEndingNotificationDetails
    {
        public string EndDate { get; set; }
        public string ProductName { get; set; }
        public string EntitlementGroupId { get; set; }
    }
}
