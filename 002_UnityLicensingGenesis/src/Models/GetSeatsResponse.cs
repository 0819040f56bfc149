/*
 * Seats the user can activate, as listed by the seats call.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class GetSeatsResponse
    {
        [JsonProperty("seats")]
        public List<Seat> Seats { get; set; } = new List<Seat>();
    }
}
