using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.License.Xml
{
    /// <summary>
    /// Checks that a ULF document carries a valid signature of the ULF certificate.
    /// </summary>
    public class UlfLicenseXmlSchemaValidator
    {
        private readonly X509Certificate2 m_Certificate;

        public UlfLicenseXmlSchemaValidator(X509Certificate2 certificate)
        {
            m_Certificate = certificate;
        }

        /// <summary>
        /// Throws <see cref="InvalidDataException"/> unless the document has one valid signature;
        /// returns the element the signature covers.
        /// </summary>
        public XmlElement Validate(XmlDocument document)
        {
            if (m_Certificate == null)
            {
                throw new InvalidDataException("No certificate to verify the license signature with.");
            }

            return XmlSignatureVerifier.Verify(document, m_Certificate);
        }
    }
}
