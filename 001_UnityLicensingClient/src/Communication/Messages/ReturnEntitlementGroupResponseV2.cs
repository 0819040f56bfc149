using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a ReturnEntitlementGroupRequestV2, with one result per group.
    /// </summary>
    public class ReturnEntitlementGroupResponseV2 : Response, IMultiStatusResponse
    {
        public List<SubStatus> Results { get; set; }

        public IEnumerable<SubStatus> GetSubStatuses() => Results ?? new List<SubStatus>();
    }
}
