using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Unity.Licensing.EntitlementResolver.Xml
{
    /// <summary>
    /// Checks the enveloped xmldsig signature of a license document against a pinned certificate.
    /// </summary>
    public static class XmlSignatureVerifier
    {
        public const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// Loads a document the way signatures must be checked: whitespace preserved, no external
        /// resolution.
        /// </summary>
        public static XmlDocument Load(Stream stream)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                document.Load(reader);
            }
            catch (XmlException exception)
            {
                throw new InvalidDataException("The license is not a valid XML document: " + exception.Message, exception);
            }

            return document;
        }

        /// <summary>
        /// Verifies the single signature of the document with the certificate's public key (no
        /// chain or expiry check: the key is pinned) and returns the element it covers. Anything
        /// else than exactly one valid signature throws <see cref="InvalidDataException"/>.
        /// </summary>
        public static XmlElement Verify(XmlDocument document, X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            var signatures = document.GetElementsByTagName("Signature", XmlDsigNamespace).Cast<XmlElement>().ToList();
            if (signatures.Count != 1)
            {
                throw new InvalidDataException($"The license must contain exactly one digital signature (found {signatures.Count}).");
            }

            var signedXml = new SignedXml(document);
            try
            {
                signedXml.LoadXml(signatures[0]);
                if (signedXml.SignedInfo.References.Count != 1)
                {
                    throw new InvalidDataException("The digital signature in the license must have exactly one reference.");
                }

                if (!signedXml.CheckSignature(certificate, true))
                {
                    throw new InvalidDataException("The digital signature in the license is invalid.");
                }
            }
            catch (System.Security.Cryptography.CryptographicException exception)
            {
                throw new InvalidDataException("The digital signature in the license is invalid: " + exception.Message, exception);
            }

            var uri = ((Reference)signedXml.SignedInfo.References[0]!).Uri;
            if (string.IsNullOrEmpty(uri))
            {
                return document.DocumentElement;
            }

            var signedElement = uri.StartsWith("#", StringComparison.Ordinal) ? signedXml.GetIdElement(document, uri.Substring(1)) : null;
            return signedElement ?? throw new InvalidDataException("The digital signature in the license does not cover the license terms.");
        }
    }
}
