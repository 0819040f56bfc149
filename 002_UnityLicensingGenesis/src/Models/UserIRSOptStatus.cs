/*
 * The user's analytics opt-out choice as the identity service reports it.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class UserIRSOptStatus
    {
        [JsonProperty("optOutStatus")]
        public bool OptOutStatus { get; set; }
    }
}
