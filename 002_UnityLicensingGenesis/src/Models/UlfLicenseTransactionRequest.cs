/*
 * Body of the ULF transaction call: a personal license, or a Pro license for the given serial.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class UlfLicenseTransactionRequest
    {
        private const string k_PersonalLicenseType = "personal";
        private const string k_ProLicenseType = "pro";

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("serial", NullValueHandling = NullValueHandling.Ignore)]
        public string Serial { get; set; }

        public static UlfLicenseTransactionRequest ForPersonalLicense()
        {
            return new UlfLicenseTransactionRequest { Type = k_PersonalLicenseType };
        }

        public static UlfLicenseTransactionRequest ForProLicense(string serial)
        {
            return new UlfLicenseTransactionRequest { Type = k_ProLicenseType, Serial = serial };
        }
    }
}
