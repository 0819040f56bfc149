using System.Xml;
using Unity.Licensing.Infrastructure.FileSystem;

namespace Unity.Licensing.Client.Infrastructure
{
    /// <summary>
    /// Writes indented UTF-8 XML files. Declared outside Unity.Licensing.Infrastructure.FileSystem so
    /// that files importing both that namespace and System.Xml still see System.Xml.XmlWriter.
    /// </summary>
    public class XmlWriter : IStreamWriterFactory
    {
        public System.Xml.XmlWriter CreateXmlWriter(string path)
        {
            var settings = new XmlWriterSettings { Indent = true };
            return System.Xml.XmlWriter.Create(path, settings);
        }
    }
}
