using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Xml
{
    public static class XmlDocumentExtensions
    {
        /// <summary>
        /// Appends a copy of the node of <paramref name="source"/> at <paramref name="xpath"/>, if
        /// there is one.
        /// </summary>
        public static bool TryAppendExternalChild(this XmlNode parent, XmlDocument source, string xpath)
        {
            var node = source.SelectSingleNode(xpath);
            if (node == null)
            {
                return false;
            }

            var document = parent as XmlDocument ?? parent.OwnerDocument;
            parent.AppendChild(document!.ImportNode(node, true));
            return true;
        }

        /// <summary>
        /// Writes the document as UTF-8 (no byte order mark) with empty elements as &lt;X/&gt;.
        /// </summary>
        public static async Task SaveWithoutSelfClosingTagSpaces(this XmlDocument document, Stream destination)
        {
            var text = document.OuterXml.Replace(" />", "/>");
            var bytes = new UTF8Encoding(false).GetBytes(text);
            await destination.WriteAsync(bytes, 0, bytes.Length);
        }

        public static XmlDocument ConvertToXmlDoc(this Root root)
        {
            var serializer = new XmlSerializer(typeof(Root));
            var document = new XmlDocument();
            using (var writer = document.CreateNavigator()!.AppendChild())
            {
                serializer.Serialize(writer, root);
            }

            return document;
        }
    }
}
