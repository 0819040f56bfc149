using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    /// <summary>
    /// Checks that a package document carries a valid signature of the license certificate.
    /// </summary>
    public class PackagesXmlSchemaValidator
    {
        private readonly Lazy<X509Certificate2> m_Certificate;

        public PackagesXmlSchemaValidator(X509Certificate2 certificate)
        {
            m_Certificate = new Lazy<X509Certificate2>(() => certificate);
        }

        public PackagesXmlSchemaValidator(ILicensePublicKeyCertificateStore certificateStore)
        {
            m_Certificate = new Lazy<X509Certificate2>(() => certificateStore.UnityPublicCertificate);
        }

        /// <summary>
        /// Throws <see cref="InvalidDataException"/> unless the document has one valid signature;
        /// returns the element the signature covers.
        /// </summary>
        public XmlElement Validate(XmlDocument document)
        {
            var certificate = m_Certificate.Value;
            if (certificate == null)
            {
                throw new InvalidDataException("No certificate to verify the package list signature with.");
            }

            return XmlSignatureVerifier.Verify(document, certificate);
        }
    }
}
