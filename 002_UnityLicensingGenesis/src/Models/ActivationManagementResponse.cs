/*
 * Answer of the seat activation management call: one result per seat, and whether the user's
 * personal seat was revoked on this machine.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class ActivationManagementResponse
    {
        [JsonProperty("results")]
        public List<SeatManagementResult> Results { get; set; } = new List<SeatManagementResult>();

        [JsonProperty("hasPersonalRevokeResult")]
        public bool HasPersonalRevokeResult { get; set; }
    }
}
