namespace Unity.Licensing.Infrastructure.FileSystem
{
    public interface IStreamWriterFactory
    {
        /// <summary>
        /// Opens an XML writer on the file; the caller disposes it.
        /// </summary>
        System.Xml.XmlWriter CreateXmlWriter(string path);
    }
}
