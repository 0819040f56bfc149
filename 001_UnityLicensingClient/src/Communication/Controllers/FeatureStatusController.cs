/*
 * Answers an IPC request for the status of one named feature with a numeric response code and a
 * message. HandleRequest rejects a blank feature name with 1400. Names that do not parse to the
 * Feature enum, or that have no handler, get 1404. Borrow goes to GetBorrowFeatureStatus, and
 * HandleRequest blocks until that async check ends. The check first asks the orchestrator whether
 * floating licensing is on, then asks the floating licensing service and turns its known error
 * texts into HTTP-like codes. The constructor initializes the floating service once and only logs
 * a failure, so later requests still reach the service.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller able to handle requests to get the status of a specific feature
/// </summary>
internal class FeatureStatusController : Controller<FeatureStatusRequest>
{
    private readonly ILogger<FeatureStatusController> m_Logger;
    private readonly IFloatingLicensingService m_FloatingLicensingService;
    private readonly ILicensingOrchestrator m_LicensingOrchestrator;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Logger used in this controller</param>
    /// <param name="licensingService">Floating licensing service</param>
    /// <param name="licensingOrchestrator">Licensing Orchestrator</param>
    public FeatureStatusController(ILogger<FeatureStatusController> logger, IFloatingLicensingService licensingService, ILicensingOrchestrator licensingOrchestrator)
    {
        m_LicensingOrchestrator = licensingOrchestrator;
        m_Logger = logger;
        m_FloatingLicensingService = licensingService;

        // A failed initialization does not stop construction; the controller is still built and
        // the error message is only logged.
        if (!m_FloatingLicensingService.TryInitialize(out var errorMessage))
        {
            m_Logger.LogError("Could not initialize the floating licensing service: {ErrorMessage}", errorMessage);
        }
    }

    /// <inheritdoc />
    public override Response HandleRequest(FeatureStatusRequest request, CancellationToken ct = default)
    {
        // Null, empty and whitespace-only names are all caught here, before the enum parse, so
        // they get 1400 rather than the 1404 default.
        if (string.IsNullOrWhiteSpace(request.Feature))
        {
            return new FeatureStatusResponse
            {
                ResponseCode = 1400,
                ResponseStatus = "Request is missing the required field 'Feature'"
            };
        }

        // Default response as "not implemented"
        var response = new FeatureStatusResponse
        {
            ResponseCode = 1404,
            ResponseStatus = "'" + request?.Feature + "' feature not implemented"
        };

        // Only continue if we can match a supported feature
        if (!Enum.TryParse(request.Feature, true, out Feature feature))
        {
            // The parse ignores case, so "borrow" and "BORROW" both match Feature.Borrow; any name
            // that fails to parse returns the 1404 default built above.
            return response;
        }

        // Only Borrow has a handler, and any other parsed Feature keeps the 1404 default.
        // GetAwaiter().GetResult() makes the synchronous HandleRequest wait for the async check
        // and rethrows its exception without wrapping it.
        response = feature switch
        {
            Feature.Borrow => GetBorrowFeatureStatus(ct).GetAwaiter().GetResult(),
            _ => response
        };
        return response;
    }

    private async Task<FeatureStatusResponse> GetBorrowFeatureStatus(CancellationToken ct = default)
    {
        // When the orchestrator reports floating licensing as off, 1412 is returned without
        // contacting the floating service at all.
        if (!m_LicensingOrchestrator.IsFloatingLicensingEnabled)
        {
            return new FeatureStatusResponse
            {
                ResponseCode = 1412,
                ResponseStatus = "Floating licensing is not enabled"
            };
        }

        var result = await m_FloatingLicensingService.CheckBorrowSupportAndMaxDuration(ct);
        if (!result.Success)
        {
            // Failures are told apart only by exact error text: not allowed gives 403, not
            // supported gives 501, the unhealthy-server text gives 502 with that same text, and
            // the timeout text gives 408. Any other text, even one differing by a single
            // character, falls to 500.
            return result.Error switch
            {
                "License borrow is not allowed." => new FeatureStatusResponse
                {
                    ResponseCode = 403,
                    ResponseStatus = "Borrowing licenses is not allowed on the Licensing Server"
                },
                "License borrow is not supported." => new FeatureStatusResponse
                {
                    ResponseCode = 501,
                    ResponseStatus = "Borrowing licenses is not supported on the Licensing Server"
                },
                "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator." => new FeatureStatusResponse
                {
                    ResponseCode = 502,
                    ResponseStatus = "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator."
                },
                "Timed-out while trying to check for license borrow support" => new FeatureStatusResponse
                {
                    ResponseCode = 408,
                    ResponseStatus = "Failed to check for license borrow support"
                },
                _ => new FeatureStatusResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = "Failed to check for license borrow support"
                }
            };
        }

        // No value carried by the successful result is copied into the response; only the fact of
        // success is reported.
        return new FeatureStatusResponse
        {
            ResponseCode = 200,
            ResponseStatus = "Borrowing licenses is allowed on the Licensing Server"
        };
    }
}
