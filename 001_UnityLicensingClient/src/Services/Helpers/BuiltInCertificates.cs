/*
 * Loads the two license-server certificates embedded as assembly resources, each on first access.
 * Each certificate is then cached in a static field.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Unity.Licensing.Client.Services.Helpers
{
    internal static class BuiltInCertificates
    {
        private static X509Certificate2? k_BuiltInLegacyLicenseServerCertificate;
        private static X509Certificate2? k_BuiltInLicenseServerCertificate;

        public static X509Certificate2? BuiltInLegacyLicenseServerCertificate =>
            k_BuiltInLegacyLicenseServerCertificate ??
            (k_BuiltInLegacyLicenseServerCertificate = ReadCertificate("Unity.cer"));

        public static X509Certificate2? BuiltInLicenseServerCertificate =>
            k_BuiltInLicenseServerCertificate ??
            (k_BuiltInLicenseServerCertificate = ReadCertificate("unity-license.cer"));

        /// <summary>
        /// The resource is resolved relative to the namespace of Program. It is decoded as text and
        /// turned back into ASCII bytes, so only certificates stored in a text form survive
        /// unchanged. A missing resource gives a null stream, which makes StreamReader throw.
        /// </summary>
        private static X509Certificate2 ReadCertificate(string resourceName)
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(typeof(Program), resourceName);
            var data = new StreamReader(stream).ReadToEnd();
            return new X509Certificate2(Encoding.ASCII.GetBytes(data));
        }
    }
}
