using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to return the given entitlement groups. Superseded by ReturnEntitlementGroupRequestV2.
    /// </summary>
    public class ReturnEntitlementGroupRequest : Message
    {
        public IEnumerable<string> EntitlementGroupIds { get; set; }
    }
}
