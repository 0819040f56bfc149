using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.License.Xml
{
    /// <summary>
    /// Reads a ULF document, verifies its signature and deserializes it.
    /// </summary>
    public class UlfXmlReader
    {
        private static readonly XmlSerializer k_Serializer = new(typeof(UlfLicenseXml));
        private readonly UlfLicenseXmlSchemaValidator m_Validator;

        public UlfXmlReader(UlfLicenseXmlSchemaValidator validator)
        {
            m_Validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <param name="stream">The document.</param>
        /// <param name="leaveOpen">False disposes <paramref name="stream"/> once read.</param>
        /// <param name="rewind">True reads from the start of a seekable stream.</param>
        /// <exception cref="InvalidDataException">The document is malformed or not validly signed.</exception>
        public UlfLicenseXml Read(Stream stream, bool leaveOpen, bool rewind)
        {
            XmlDocument document;
            try
            {
                if (rewind && stream.CanSeek)
                {
                    stream.Position = 0;
                }

                document = XmlSignatureVerifier.Load(stream);
            }
            finally
            {
                if (!leaveOpen)
                {
                    stream.Dispose();
                }
            }

            m_Validator.Validate(document);

            try
            {
                return (UlfLicenseXml)k_Serializer.Deserialize(new XmlNodeReader(document));
            }
            catch (InvalidOperationException exception)
            {
                throw new InvalidDataException("The license is malformed: " + exception.Message, exception);
            }
        }
    }
}
