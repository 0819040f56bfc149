/*
 * Body of the seat activation management call: seats to activate and to deactivate on this
 * machine, identified by its entitlement context.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class ActivationManagementRequest
    {
        [JsonProperty("activate")]
        public SeatSelection Activate { get; set; }

        [JsonProperty("deactivate")]
        public SeatSelection Deactivate { get; set; }

        [JsonProperty("context")]
        public IDictionary<string, string> Context { get; set; }
    }
}
