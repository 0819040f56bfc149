using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to return the given entitlement groups.
    /// </summary>
    public class ReturnEntitlementGroupRequestV2 : Message
    {
        public IEnumerable<string> EntitlementGroupIds { get; set; }
    }
}
