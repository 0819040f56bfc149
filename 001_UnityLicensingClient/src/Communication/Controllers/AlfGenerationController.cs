/*
 * Handles a request to produce a manual activation file by passing the file path and Unity version
 * to the manual activation service. A failure becomes a 400 response carrying the service's error,
 * and a success becomes a 201 response.
 */
using System.Threading;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class AlfGenerationController : Controller<AlfGenerationRequest>
    {
        private IManualLicenseActivationService m_ManualLicenseActivationService;

        public AlfGenerationController(IManualLicenseActivationService manualLicenseActivationService)
        {
            m_ManualLicenseActivationService = manualLicenseActivationService;
        }

        /// <summary>
        /// Generates activation file
        /// </summary>
        /// <returns></returns>
        public override Response HandleRequest(AlfGenerationRequest request, CancellationToken _)
        {
            var result = m_ManualLicenseActivationService.ProcessAlfGenerationRequest(request.FilePath, request.UnityVersion);
            if (!result.Success)
            {
                return new AlfGenerationResponse { ResponseCode = 400, ResponseStatus = result.Error };
            }
            // FilePath is the value returned by the service, not the path sent in the request.
            return new AlfGenerationResponse { ResponseCode = 201, ResponseStatus = "Success", FilePath = result.Value };
        }
    }
}
