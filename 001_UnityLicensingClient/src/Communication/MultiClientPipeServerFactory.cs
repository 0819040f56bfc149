/*
 * Creates pipe servers that share one scoped factory for ApiPipeHandler instances, and subscribes
 * the licensing orchestrator to each server's connect and disconnect events so that it is told
 * when clients arrive and leave.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client.Communication
{
    internal class MultiClientPipeServerFactory : IMultiClientPipeServerFactory<MultiClientPipeServer>
    {
        readonly ILicensingOrchestrator m_LicensingOrchestrator;
        readonly ScopedPipeHandlerFactory<ApiPipeHandler> m_PipeHandlerFactory;
        readonly ILoggerFactory m_LoggerFactory;

        public MultiClientPipeServerFactory(ScopedPipeHandlerFactory<ApiPipeHandler> pipeHandlerFactory, ILicensingOrchestrator licensingOrchestrator, ILoggerFactory loggerFactory)
        {
            m_PipeHandlerFactory = pipeHandlerFactory;
            m_LicensingOrchestrator = licensingOrchestrator;
            m_LoggerFactory = loggerFactory;
        }

        /// <summary>
        /// Allows 20 simultaneous connections unless told otherwise; each call builds a new server
        /// and subscribes the orchestrator, and the factory keeps no reference to the servers it
        /// returns.
        /// </summary>
        public MultiClientPipeServer Create(string pipeName, int maxConnections = 20)
        {
            var multiClientPipeServer = new MultiClientPipeServer(
                m_LoggerFactory.CreateLogger<MultiClientPipeServer>(),
                pipeName,
                m_PipeHandlerFactory,
                maxConnections);

            multiClientPipeServer.PipeConnected += m_LicensingOrchestrator.OnClientConnected;
            multiClientPipeServer.PipeDisconnected += m_LicensingOrchestrator.OnClientDisconnected;

            return multiClientPipeServer;
        }
    }
}
