using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    /// <summary>
    ///     This class provides a multithreaded version of the <see cref="MultiClientPipeServerBase" /> pipe server.
    ///     IMPORTANT: For cross platform compatibility, this pipe should only be used for continuous Net 7 client processes to
    ///     licensing client communications
    ///     For specialized use:
    ///     * Read-only or writeOnly should never be used, use <see cref="MultiClientPipeServerBase" /> instead.
    ///     * Client must connect to licensing client with a <see cref="PipeDirection.InOut" />
    ///     * Continuous process.
    ///     * Net 7
    /// </summary>
    public class MultiClientPipeServer : MultiClientPipeServerBase
    {
        /// <summary>
        /// The user name is part of the pipe name, so each user gets their own default pipe.
        /// </summary>
        public static readonly string DefaultPipeName =
            $"Unity-LicenseClient-{System.Environment.UserName}";

        /// <summary>
        /// The base class adds one pipe to maxConnections, so the default of 20 allows 21 pipe
        /// instances.
        /// </summary>
        public MultiClientPipeServer(ILogger<MultiClientPipeServer> logger, string pipeName
            , IPipeHandlerFactory pipeHandlerFactory, int maxConnections = 20
           ) 
            : base(logger, pipeName, pipeHandlerFactory, maxConnections)
        {
        }

        /// <summary>
        /// IsOnPrimaryChannel compares the configured pipe name with this value, ignoring case.
        /// </summary>
        protected override string GetDefaultPipeName { get; } = DefaultPipeName;
        /// <summary>
        /// Clients must connect with InOut to match this direction.
        /// </summary>
        protected override PipeDirection PipeDirection => PipeDirection.InOut;
    }
}
