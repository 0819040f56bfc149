/*
 * Validates a serial number by forwarding it to the licensing service and copying the service's
 * code and success flag into the response. Blank input is rejected before any service call is
 * made. The status text is a fixed confirmation on success and the service's error otherwise.
 */
using System.Threading;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// This controller is called when "SerialNumberValidationRequest" is sent to licensing-client
    /// </summary>
    internal class SerialValidationController : Controller<SerialNumberValidationRequest>
    {
        private readonly IGenesisLicensingService m_GenesisLicensingService;

        public SerialValidationController(IGenesisLicensingService genesisLicensingService)
        {
            m_GenesisLicensingService = genesisLicensingService;
        }

        public override Response HandleRequest(SerialNumberValidationRequest request, CancellationToken ct = default)
        {
            // Null, empty and whitespace-only serials all give 400 with IsValid false, and the
            // service is never called for them.
            if (string.IsNullOrWhiteSpace(request.Serial))
            {
                const string errorMsg = "Request parameter 'Serial' cannot be null or empty.";
                return new SerialNumberValidationResponse { ResponseCode = 400, ResponseStatus = errorMsg, IsValid = false };
            }

            // Blocks the calling thread on the asynchronous validation because HandleRequest
            // returns synchronously. The cancellation token is passed through to the service.
            ResultWithCode validationResult = m_GenesisLicensingService.ValidateSerialNumber(request.Serial, cancellationToken: ct)
                                                                       .ConfigureAwait(false)
                                                                       .GetAwaiter()
                                                                       .GetResult();
            var responseMsg = validationResult.Success ? "Serial is valid." : validationResult.Error;
            return new SerialNumberValidationResponse { ResponseCode = validationResult.Code, ResponseStatus = responseMsg, IsValid = validationResult.Success };
        }
    }
}
