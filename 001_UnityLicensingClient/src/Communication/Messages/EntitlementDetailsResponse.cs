using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an EntitlementDetailsRequest: the matching groups, and package ids that need no license.
    /// </summary>
    public class EntitlementDetailsResponse : Response
    {
        public List<EntitlementDetailsGroupData> EntitlementGroups { get; set; }
        public string[] FreeEntitlementIds { get; set; }
    }
}
