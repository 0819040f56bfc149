/*
 * Handles a license return for the session on the current pipe connection. The orchestrator is
 * asked to give up the license tied to that session id, and whatever the outcome, the licensing
 * resolver is then refreshed before the response is built. A refused return and a thrown exception
 * both produce BadGateway with an explanatory status, while a successful return produces OK. A
 * failed resolver refresh overrides either code with InternalServerError and appends its error to
 * the status.
 */
using System;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// This controller is called when "ReturnLicense" is sent to licensing-client
    /// </summary>
    internal class ReturnLicenseController : Controller<ReturnLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<ReturnLicenseController> m_Logger;

        public ReturnLicenseController(
            ILogger<ReturnLicenseController> logger,
            IPipeContext pipeContext,
            ILicensingOrchestrator orchestrator
        ) {
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
            m_Logger = logger;
        }

        public override Response HandleRequest(ReturnLicenseRequest request, CancellationToken ct = default)
        {
            try
            {
                // A false result is not an exception; the message says other editors may still
                // hold the license, so it is logged at information level rather than as an error.
                if (!m_Orchestrator.TryReturnLicense(m_PipeContext.SessionId, ct))
                {
                    var errorMessage = $"Did not return license for sessionId: {m_PipeContext.SessionId}. Other Editor(s) may be using the current license.";
                    m_Logger.LogInformation(errorMessage);
                    return UpdateLicensesAndCreateResponse(false, errorMessage);
                }

                return UpdateLicensesAndCreateResponse(true);
            }
            catch (Exception e)
            {
                // Exceptions are caught so that the resolver is still refreshed and the client
                // still gets a response instead of a failed call.
                var errorMessage = $"Exception caught while trying to destroy license session: {m_PipeContext.LicenseSessionId}. Details: {e.Message}";
                m_Logger.LogError(e, errorMessage);
                return UpdateLicensesAndCreateResponse(false, errorMessage);
            }
        }

        private ReturnLicenseResponse UpdateLicensesAndCreateResponse(bool sessionDestroyed = false, string errorMessage = null)
        {
            // Example: a refused return gives 502 with the caller's message. If TryUpdateResolver
            // also fails, the code becomes 500 and the status reads that message followed by "
            // Unable to update license. Error: " and the resolver error.
            var responseCode = sessionDestroyed ? HttpStatusCode.OK : HttpStatusCode.BadGateway;
            var responseStatus = sessionDestroyed ? "License session destroyed." : errorMessage;

            if (!m_Orchestrator.TryUpdateResolver(out var resolverErrorMessage))
            {
                m_Logger.LogError("Could not update licensing resolver. Details: {ResolverErrorMessage}", resolverErrorMessage);
                responseCode = HttpStatusCode.InternalServerError;
                responseStatus += $" Unable to update license. Error: {resolverErrorMessage}";
            }

            return new ReturnLicenseResponse
            {
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }
    }
}
