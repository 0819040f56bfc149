/*
 * The signed-in user as the core service describes it; ForeignKey is the user id of the other
 * services.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class UserInfo
    {
        [JsonProperty("foreignKey")]
        public string ForeignKey { get; set; }
    }
}
