/*
 * Handles the opening handshake of a pipe connection. It parses the client's protocol version and
 * records it, with the user agent and correlation id, on the shared mutable pipe context, then
 * rejects unsupported versions with ApiException 505. Because recording happens before the support
 * check, a rejected but parseable version still stays in the context. For protocol "1.0" the
 * orchestrator refreshes the floating license from that context before replying. The reply carries
 * the session id, the context provider's key/value pairs, the product version, the machine id and
 * the current activity's root id.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Controller able to handle a client hand shake
/// </summary>
internal class HandshakeController : Controller<Unity.Licensing.Ipc.Messages.HandshakeRequest>
{
    private readonly ILogger<HandshakeController> m_Logger;
    private readonly IMutablePipeContext m_PipeContext;
    private readonly ILicensingOrchestrator m_Orchestrator;
    private readonly IContextProvider m_ContextProvider;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Logger used in this controller</param>
    /// <param name="pipeContext">Pipe context</param>
    /// <param name="orchestrator">Licensing Orchestrator</param>
    /// <param name="contextProvider">Context Provider</param>
    public HandshakeController(
        ILogger<HandshakeController> logger,
        IMutablePipeContext pipeContext,
        ILicensingOrchestrator orchestrator,
        IContextProvider contextProvider)
    {
        m_PipeContext = pipeContext;
        m_Orchestrator = orchestrator;
        m_ContextProvider = contextProvider;

        m_Logger = logger;
    }

    /// <inheritdoc />
    public override Response HandleRequest(HandshakeRequest request, CancellationToken _)
    {
        if (!ClientVersion.TryParse(request.ProtocolVersion, out var protocolVersion))
        {
            throw new ApiException(505, $"Protocol version could not be parsed: '{request.ProtocolVersion}'.");
        }

        // This must run before UpdateFloatingLicense below, which reads the pipe context.
        m_PipeContext.Update(protocolVersion, request.UserAgent, request.ExternalCorrelationId);

        // Support is checked against the raw request string, not the parsed version.
        if (!ClientConst.IsProtocolVersionSupported(request.ProtocolVersion))
        {
            throw new ApiException(505, $"Unsupported protocol version '{request.ProtocolVersion}'.");
        }

        m_Logger.LogInformation("Received handshake from: {UserAgent} (LocalIPC/{ProtocolVersion})", request.UserAgent, request.ProtocolVersion);

        if (!m_PipeContext.EnablePacl)
        {
            m_Logger.LogWarning("PACL not enabled for this connection");
        }

        // For 1.0, this request should only be based on product details
        if (request.ProtocolVersion == "1.0")
        {
            // Matching is by exact string, so another spelling of the same version does not
            // trigger the floating update.
            m_Orchestrator.UpdateFloatingLicense(m_PipeContext).GetAwaiter().GetResult();
        }

        // ProtocolVersion is read back from the context, so it is the parsed version's ToString
        // form rather than the request string.
        return new HandshakeResponse
        {
            ResponseCode = 200,
            ResponseStatus = "Handshake successful",
            ProtocolVersion = m_PipeContext.ProtocolVersion?.ToString(),
            SessionId = m_PipeContext.SessionId,
            Context = m_ContextProvider?.Keys.ToDictionary(key => key, key => m_ContextProvider.GetValue(key)),
            AssemblyProductVersion = ClientConst.ProductVersion,
            MachineId = m_ContextProvider.GetMachineId(PlatformHelper.RuntimeInfo),
            CorrelationId = Activity.Current?.RootId
        };
    }
}
