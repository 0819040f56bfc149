using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// One group that grants some of the requested ids. Expiration is in Unix milliseconds.
    /// </summary>
    public class EntitlementDetailsGroupData
    {
        public string EntitlementGroupId { get; set; }
        public string EntitlementGroupIdHash { get; set; }
        public string ProductName { get; set; }
        public string LicenseType { get; set; }
        public long? Expiration { get; set; }
        public List<EntitlementInfo> MatchedEntitlements { get; set; }
    }
}
