using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a ReturnEntitlementGroupRequest, with one result per group.
    /// </summary>
    public class ReturnEntitlementGroupResponse : Response
    {
        public List<ReturnEntitlementGroupResult> ReturnEntitlementGroupResults { get; set; }
    }
}
