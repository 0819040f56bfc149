namespace Unity.Licensing.EntitlementResolver.Package.Xml
{
    /// <summary>
    /// Reads signed package documents (package access control list, package entitlements).
    /// </summary>
    public interface IPackagesXmlReader
    {
        /// <exception cref="InvalidDataException">The document is malformed or not validly signed.</exception>
        T Read<T>(Stream stream) where T : class;
    }
}
