using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// A pipe context the handshake can update.
    /// </summary>
    public interface IMutablePipeContext : IPipeContext
    {
        void Update(ClientVersion protocolVersion, string userAgent, string externalCorrelationId = null);
    }
}
