/*
 * Supplies the service URLs and client credentials from IConfiguration. Each key is read again on
 * every property access, so reloaded settings take effect, and a missing service URL falls back to
 * a built-in default.
 */
using Unity.Licensing.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Genesis
{
    public class DynamicGenesisConfiguration : IGenesisConfiguration
    {
        /// <summary>
        /// The credential keys use a colon section path, while the four service URL keys below are
        /// read from the configuration root.
        /// </summary>
        private const string k_AuthenticationUrlKey = "GenesisAuthentification:Url";
        private const string k_ClientIdKey = "GenesisAuthentification:ClientId";
        private const string k_DefaultClientId = "your-client-id";
        private const string k_CoreBaseUrlKey = "core";
        private const string k_DefaultCoreBaseUrl = "https://core.example";
        private const string k_LicenseBaseUrlKey = "license";
        private const string k_DefaultLicenseBaseUrl = "https://license.example";
        private const string k_ActivationBaseUrlKey = "activation";
        private const string k_DefaultActivationBaseUrl = "https://activation.example";
        private const string k_IdentityBaseUrlKey = "identity";
        private const string k_DefaultIdentityBaseUrl = "https://identity.example";
        private const string k_ClientSecretKey = "GenesisAuthentification:ClientSecret";
        
        private readonly IConfiguration m_Config;
        
        public DynamicGenesisConfiguration(IConfiguration config)
        {
            m_Config = config;
        }

        /// <summary>
        /// When no login URL is set, it is derived from the current CoreBaseUrl, so an unset "core"
        /// key yields the default core URL followed by /api/login.
        /// </summary>
        public string AuthenticationUrl => m_Config.GetValue(k_AuthenticationUrlKey, $"{CoreBaseUrl}/api/login");
        /// <summary>
        /// ClientId and ClientSecret have no fallback and are null when their keys are missing.
        /// </summary>
        public string ClientId => m_Config.GetValue<string>(k_ClientIdKey, null);
        public string ClientSecret => m_Config.GetValue<string>(k_ClientSecretKey);
        public string CoreBaseUrl => m_Config.GetValue(k_CoreBaseUrlKey, k_DefaultCoreBaseUrl);
        public string LicenseBaseUrl => m_Config.GetValue(k_LicenseBaseUrlKey, k_DefaultLicenseBaseUrl);
        public string ActivationBaseUrl => m_Config.GetValue(k_ActivationBaseUrlKey, k_DefaultActivationBaseUrl);
        public string IdentityBaseUrl => m_Config.GetValue(k_IdentityBaseUrlKey, k_DefaultIdentityBaseUrl);
    }
}
