/*
 * Outcome for one seat; StatusCode is HTTP-like, so a 2xx code means the seat was handled.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class SeatManagementResult
    {
        [JsonProperty("seatId")]
        public string SeatId { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }

        [JsonIgnore]
        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode <= 299;
    }
}
