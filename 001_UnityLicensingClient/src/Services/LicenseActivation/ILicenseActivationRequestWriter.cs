using System.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Saves license activation requests, creating their folder when needed.
    /// </summary>
    public interface ILicenseActivationRequestWriter
    {
        Result WriteRequest(XmlDocument xmlRequest, string path);

        Result<string> PrepareDestinationPath(string folderPath, string activationFileName);
    }
}
