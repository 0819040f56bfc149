/*
 * A bearer token for the licensing web services and the number of seconds it stays valid from
 * the moment it was obtained. The JSON names are those of the sign-in answer.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Authentication
{
    public class AuthenticationToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
