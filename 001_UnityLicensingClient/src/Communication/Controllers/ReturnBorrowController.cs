/*
 * Returns a borrowed license lease, then either falls back to a floating license or refreshes the
 * local resolver. A blank LeaseToken is rejected with 400. When the orchestrator's return fails,
 * known error texts map to 404 or 409 and anything else maps to 502. With
 * IsFloatingFallbackRequired, EnsureLicense is awaited synchronously and gives 201 or 500;
 * otherwise TryUpdateResolver gives 200 or 500. The pipe context is read only for the session id
 * in the log output.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller that handles a request to return a borrowed license to a license server
/// </summary>
internal class ReturnBorrowController : Controller<ReturnBorrowRequest>
{
    private readonly ILicensingOrchestrator m_Orchestrator;
    private readonly IPipeContext m_PipeContext;
    private readonly ILogger<ReturnBorrowController> m_Logger;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Logger used in this controller</param>
    /// <param name="pipeContext">Pipe context</param>
    /// <param name="orchestrator">Licensing Orchestrator</param>
    public ReturnBorrowController(ILogger<ReturnBorrowController> logger, IPipeContext pipeContext, ILicensingOrchestrator orchestrator)
    {
        m_Orchestrator = orchestrator;
        m_PipeContext = pipeContext;
        m_Logger = logger;
    }

    /// <inheritdoc />
    public override Response HandleRequest(ReturnBorrowRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.LeaseToken))
        {
            const string message = "Request parameter 'LeaseToken' cannot be null or white space.";
            m_Logger.LogWarning(message);
            return new ReturnBorrowResponse
            {
                ResponseCode = 400,
                ResponseStatus = message
            };
        }

        // Try to return the borrowed license
        if (!m_Orchestrator.TryReturnBorrowLicense(request.LeaseToken, out var returnErrorMessage, ct))
        {
            m_Logger.LogInformation("Did not return borrow license with token '{LeaseToken}' for session '{SessionId}'. Details: {ReturnErrorMessage}", request.LeaseToken, m_PipeContext.SessionId, returnErrorMessage);
            // Error text is matched exactly: "Lease token not found." gives 404 and the non-borrow
            // lease text gives 409. Any other text, including null, gives 502, and the raw text is
            // passed on as the status.
            return new ReturnBorrowResponse
            {
                ResponseCode = returnErrorMessage switch
                {
                    "Lease token not found." => 404,
                    "Lease token is not for a borrow type." => 409,
                    _ => 502
                },
                ResponseStatus = returnErrorMessage
            };
        }

        if (request.IsFloatingFallbackRequired)
        {
            // It passes default rather than ct, so cancelling the request does not cancel the
            // fallback acquisition.
            var ensureLicenseResult = m_Orchestrator.EnsureLicense(default).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!ensureLicenseResult.Success)
            {
                m_Logger.LogError("Floating fallback failed after returning a borrow license. Details: {ensureLicenseResult.Error}", ensureLicenseResult.Error);
                return new ReturnBorrowResponse
                {
                    ResponseCode = 500,
                    ResponseStatus = "Unable to fall back to a floating license. Error: " + ensureLicenseResult.Error
                };
            }

            // The fallback branch returns here, so the resolver update below runs only when no
            // fallback was asked for.
            return new ReturnBorrowResponse
            {
                ResponseCode = 201,
                ResponseStatus = "Borrow lease returned and floating lease acquired"
            };
        }

        // A 500 here still means the lease was returned; only the local resolver refresh failed,
        // as the status text says.
        if (!m_Orchestrator.TryUpdateResolver(out var updateResolverErrorMessage))
        {
            m_Logger.LogError("Could not update licensing resolver. Details: {ResolverErrorMessage}", updateResolverErrorMessage);
            return new ReturnBorrowResponse
            {
                ResponseCode = 500,
                ResponseStatus = "Borrow lease returned. Unable to update license. Error: " + updateResolverErrorMessage
            };
        }

        return new ReturnBorrowResponse
        {
            ResponseCode = 200,
            ResponseStatus = "Borrow lease returned"
        };
    }
}
