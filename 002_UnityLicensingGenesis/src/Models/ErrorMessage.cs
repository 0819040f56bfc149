/*
 * Plain JSON error body of the licensing web services: the full error messages.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class ErrorMessage
    {
        [JsonProperty("full_messages")]
        public string[] FullMessages { get; set; }
    }
}
