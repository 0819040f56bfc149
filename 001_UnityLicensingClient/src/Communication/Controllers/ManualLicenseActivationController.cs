using Microsoft.Extensions.Logging;
using System.Threading;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using StatusCode = Unity.Licensing.Ipc.StatusCode;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller that handles a request to start or check the progress of a manual license activation.
/// </summary>
internal class ManualLicenseActivationController : Controller<Unity.Licensing.Ipc.Messages.ManualLicenseActivationRequest>
{
    private readonly Microsoft.Extensions.Logging.ILogger<ManualLicenseActivationController> m_Logger;

    private const string k_StrFileGeneratedSuccessfully = "License activation file is generated successfully.";
    private readonly IManualLicenseActivationService m_ManualLicenseActivationService;

    public ManualLicenseActivationController(ILogger<ManualLicenseActivationController> logger, IManualLicenseActivationService licenseActivationService)
    {
        m_ManualLicenseActivationService = licenseActivationService;
        m_Logger = logger;
    }

    /// <inheritdoc />
    public override Response HandleRequest(ManualLicenseActivationRequest request, CancellationToken ct)
    {
        // This argument is being passed for future request handling. Currently, every request is assumed to be processed and make way to start the
        // manual license activation flow.
        _ = ct;

        // This check runs per request, so a service that was never supplied gives an
        // InternalServerError response and not a null reference error.
        if (m_ManualLicenseActivationService == null) throw new ApiException(StatusCode.InternalServerError, "m_ManualLicenseActivationService cannot be null.");

        var result = m_ManualLicenseActivationService.ProcessEntitlementActivationRequest(request);
        // On success FilePath is the generated activation file path with Created; on failure it is
        // empty with BadRequest and the service's error.
        var response = new ManualLicenseActivationResponse
        {
            FilePath = result.Success ? result.Value : string.Empty,
            ResponseCode = result.Success ? Ipc.StatusCode.Created : Ipc.StatusCode.BadRequest,
            ResponseStatus = result.Success ? k_StrFileGeneratedSuccessfully : result.Error
        };
        // Every outcome is logged at information level, failures included.
        m_Logger.LogInformation(
            "Finished handling manual license activation request: filePath=\"{response.FilePath}\", responseCode:{response.ResponseCode}, responseStatus=\"{response.ResponseStatus}\"",
            response.FilePath, response.ResponseCode, response.ResponseStatus);
        return response;
    }
}
