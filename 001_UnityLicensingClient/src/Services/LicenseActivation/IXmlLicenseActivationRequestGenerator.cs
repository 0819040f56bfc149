using System.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Builds the license activation request document of this machine.
    /// </summary>
    public interface IXmlLicenseActivationRequestGenerator
    {
        Result<XmlDocument> GenerateRequest(string productName, string productVersion);
    }
}
