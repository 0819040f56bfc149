using System.Reflection;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Contains public certificates for validation of Unity ULF licenses and NTLF manual activation files.
    /// </summary>
    public sealed class LicensePublicKeyCertificateStore : ILicensePublicKeyCertificateStore, IDisposable
    {
        public const string UnityPublicCertificateName = "Unity.cer";
        private readonly Lazy<X509Certificate2> m_UnityPublicCertificate = new(() => LoadEmbeddedCertificate(UnityPublicCertificateName));

        /// <summary>
        /// The certificate Unity Technologies uses to sign Unity License Files.
        /// </summary>
        public X509Certificate2 UlfLicensePublicCertificate => m_UnityPublicCertificate.Value;

        /// <summary>
        /// The certificate Unity Technologies uses to sign Unity Node-Locked License Files.
        /// </summary>
        public X509Certificate2 UnityPublicCertificate => m_UnityPublicCertificate.Value;

        /// <summary>
        /// Load an embedded certificate bundled with the content of this assembly.
        /// </summary>
        public static X509Certificate2 LoadEmbeddedCertificate(string path, string? password = null)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(LicensePublicKeyCertificateStore), path)!;
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return new X509Certificate2(memoryStream.ToArray(), password);
        }

        public void Dispose()
        {
            if (m_UnityPublicCertificate.IsValueCreated)
            {
                m_UnityPublicCertificate.Value.Dispose();
            }
        }
    }
}
