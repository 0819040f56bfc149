/*
 * Response carrying one details object per entitlement group the client knows.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an EntitlementGroupsDetailsRequest.
    /// </summary>
    public class EntitlementGroupsDetailsResponse : Response
    {
        /// <summary>
        /// May be null when unset.
        /// </summary>
        public List<EntitlementGroupDetailIpcDto> EntitlementGroupsDetails { get; set; }
    }
}
