/*
 * Body of the license-for-context call: the entitlement context of this machine and user.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class UpdateLicenseRequest
    {
        [JsonProperty("context")]
        public Dictionary<string, string> Context { get; set; }
    }
}
