using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Writes the request files of the manual (offline) activation; on success the value is the
    /// written path.
    /// </summary>
    internal interface IManualLicenseActivationService
    {
        Result<string> ProcessAlfGenerationRequest(string filePath = "", string unityVersion = "");

        Result<string> ProcessEntitlementActivationRequest(ManualLicenseActivationRequest request);
    }
}
