/*
 * Loads an entitlement license from a file path by passing it to
 * UnityLicense.GetEntitlementLicense together with the Unity public certificate from the injected
 * certificate store, which is read again on each call.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services
{
    public class LicenseLoader : ILicenseLoader
    {
        private readonly ILicensePublicKeyCertificateStore m_PublicKeyCertificateStore;

        public LicenseLoader(ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            m_PublicKeyCertificateStore = publicKeyCertificateStore;
        }

        public UnityLicense GetEntitlementLicense(string licenseFilePath)
        {
            return UnityLicense.GetEntitlementLicense(licenseFilePath, m_PublicKeyCertificateStore.UnityPublicCertificate);
        }
    }
}
