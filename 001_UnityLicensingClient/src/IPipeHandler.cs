using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Communication;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Interface to control request on a local NamedPipe.
    /// </summary>
    public interface IPipeHandler : IDisposable
    {
        /// <summary>
        /// Provides information on the pipe being used.
        /// </summary>
        IPipeContext PipeContext { get; }

        /// <summary>
        /// Starts listening for new requests on the current named pipe.
        /// This is a non-blocking call, processing will be dispatched on managed pool threads.
        /// </summary>
        Task StartAcceptRequests(CancellationToken cancellationToken = default);

        /// <summary>
        /// Respond to the last request received by the caller.
        /// </summary>
        void SendMessage(byte[] responseBuffer, int offset = 0, int? count = default);

        /// <summary>
        /// Sends a message to the client without blocking the caller.
        /// </summary>
        Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null, CancellationToken ct = default);
    }
}
