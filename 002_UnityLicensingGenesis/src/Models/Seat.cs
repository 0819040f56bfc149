/*
 * A seat of an organization subscription; dates are kept as the service sends them.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class Seat
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("subscriptionName")]
        public string SubscriptionName { get; set; }

        [JsonProperty("seatId")]
        public string SeatId { get; set; }

        /// <summary>
        /// Kept as strings, so a malformed date is not rejected when the JSON is read. Callers
        /// parse it themselves.
        /// </summary>
        [JsonProperty("startDate")]
        public string StartDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        /// <summary>
        /// Left at 0 when the JSON omits the property.
        /// </summary>
        [JsonProperty("activationsLeft")]
        public int ActivationsLeft { get; set; }
    }
}
