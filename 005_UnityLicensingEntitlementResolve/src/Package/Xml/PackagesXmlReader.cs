/*
 * Turns a signed package document into an object of the requested type. It loads the document,
 * lets the validator check the signature and return the covered element, then deserializes that
 * element or one of its children. Exceptions from loading or validation pass through as thrown. A
 * missing target element and deserializer failures become InvalidDataException.
 */
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;

namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    public class PackagesXmlReader : IPackagesXmlReader
    {
        private readonly PackagesXmlSchemaValidator m_Validator;

        public PackagesXmlReader(PackagesXmlSchemaValidator validator)
        {
            m_Validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <summary>
        /// Verifies the document's signature, then deserializes the element the signature covers.
        /// </summary>
        public T Read<T>(Stream stream) where T : class
        {
            var document = XmlSignatureVerifier.Load(stream);
            var signedElement = m_Validator.Validate(document);
            // A new serializer is built for each call, for whatever T is requested.
            var serializer = new XmlSerializer(typeof(T));
            // Only when the signature covers the root and the root is not itself a T is the first
            // direct child the serializer accepts used instead. For example, a signed wrapper root
            // holding a PackageAccessControlList yields that child. A covered element below the
            // root is used as is.
            var element = signedElement == document.DocumentElement && !serializer.CanDeserialize(new XmlNodeReader(signedElement))
                ? signedElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => serializer.CanDeserialize(new XmlNodeReader(e)))
                : signedElement;
            if (element == null)
            {
                throw new InvalidDataException($"The document does not contain a {typeof(T).Name}.");
            }

            try
            {
                return (T)serializer.Deserialize(new XmlNodeReader(element));
            }
            catch (InvalidOperationException exception)
            {
                throw new InvalidDataException("The document is malformed: " + exception.Message, exception);
            }
        }
    }
}
