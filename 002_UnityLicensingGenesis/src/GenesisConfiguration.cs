/*
 * Holds fixed service URLs and credentials set by the caller. It has no defaults, so unset
 * properties stay null.
 */
namespace Unity.Licensing.Genesis
{
    public class GenesisConfiguration : IGenesisConfiguration
    {
        public string AuthenticationUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string CoreBaseUrl { get; set; }
        public string LicenseBaseUrl { get; set; }
        public string ActivationBaseUrl { get; set; }
        public string IdentityBaseUrl { get; set; }
    }
}
