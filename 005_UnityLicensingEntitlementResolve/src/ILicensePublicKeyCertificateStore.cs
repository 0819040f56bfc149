using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Public certificates that license signatures are checked against.
    /// </summary>
    public interface ILicensePublicKeyCertificateStore
    {
        X509Certificate2 UlfLicensePublicCertificate { get; }

        X509Certificate2 UnityPublicCertificate { get; }
    }
}
