/*
 * Which seats an activation management call acts on: all of them, or the listed ids. An empty id
 * list selects nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class SeatSelection
    {
        [JsonProperty("all")]
        public bool All { get; set; }

        [JsonProperty("ids")]
        public IEnumerable<string> Ids { get; set; } = Array.Empty<string>();

        [JsonProperty("includePersonal")]
        public bool IncludePersonal { get; set; }

        public static SeatSelection FromSeats(string[] ids)
        {
            return new SeatSelection { Ids = ids?.ToList() ?? new List<string>() };
        }

        public static SeatSelection AllSeats()
        {
            return new SeatSelection { All = true };
        }
    }
}
