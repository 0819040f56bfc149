/*
 * Answer of the ULF transaction call; the transaction's Rx replaces the one from update/poll.
 */
using Newtonsoft.Json;

namespace Unity.Licensing.Genesis.Models
{
    public class UlfLicenseTransactionResponse
    {
        [JsonProperty("transaction")]
        public UlfLicenseTransaction Transaction { get; set; }
    }

    public class UlfLicenseTransaction
    {
        [JsonProperty("rx")]
        public string Rx { get; set; }
    }
}
