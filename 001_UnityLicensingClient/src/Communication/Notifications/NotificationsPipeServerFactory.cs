/*
 * Builds notification pipe servers that share one scoped handler factory. Each server's connect
 * and disconnect events are wired to the notification hub, so the hub hears of each client as it
 * joins and leaves.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.Notification;

namespace Unity.Licensing.Client.Communication.Notifications
{
    internal class NotificationsPipeServerFactory : IMultiClientPipeServerFactory<NotificationsPipeServer>
    {
        private readonly ScopedPipeHandlerFactory<NotificationsPipeHandler> m_PipeHandlerFactory;
        private readonly INotificationHub m_NotificationHub;
        private readonly ILoggerFactory m_LoggerFactory;

        public NotificationsPipeServerFactory(
            ScopedPipeHandlerFactory<NotificationsPipeHandler> pipeHandlerFactory,
            INotificationHub notificationHub,
            ILoggerFactory loggerFactory)
        {
            m_PipeHandlerFactory = pipeHandlerFactory;
            m_NotificationHub = notificationHub;
            m_LoggerFactory = loggerFactory;
        }

        public NotificationsPipeServer Create(string pipeName, int maxConnections = 20)
        {
            NotificationsPipeServer server = new NotificationsPipeServer(m_LoggerFactory.CreateLogger<NotificationsPipeServer>(), pipeName, m_PipeHandlerFactory, maxConnections);
            // The hub's handlers stay subscribed for the server's lifetime, so the server keeps a
            // reference to the hub.
            server.PipeConnected += m_NotificationHub.ConnectClient;
            server.PipeDisconnected += m_NotificationHub.DisconnectClient;
            return server;
        }
    }
}
