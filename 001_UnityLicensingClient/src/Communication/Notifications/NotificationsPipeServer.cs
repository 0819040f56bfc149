/*
 * Multi-client pipe server for the notifications channel, using the main pipe name plus
 * "-notifications" as its default name and 20 connections as its default limit.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Communication.Notifications
{
    public class NotificationsPipeServer : MultiClientPipeServerBase
    {
        public static readonly string DefaultPipeName = MultiClientPipeServer.DefaultPipeName + "-notifications";
        protected override string GetDefaultPipeName { get; } = DefaultPipeName;
        public NotificationsPipeServer(ILogger<NotificationsPipeServer> logger, string pipeName, IPipeHandlerFactory pipeHandlerFactory, int maxConnections = 20)
            : base(logger, pipeName, pipeHandlerFactory, maxConnections)
        {
        }

        /// <summary>
        /// Both directions are needed because each handler writes notifications and also reads to
        /// detect that the client has gone.
        /// </summary>
        protected override PipeDirection PipeDirection => PipeDirection.InOut;
    }
}
