/*
 * Serves one client on the notifications pipe, where the server writes notifications and incoming
 * bytes are read only to notice the end of the session. StartAcceptRequests polls a read every 100
 * ms and discards what it reads. It stops on cancellation, on disconnection, at end of stream, or
 * when the client resets the connection. SendMessage and SendMessageAsync write only while the
 * pipe is connected, and they log write errors instead of rethrowing them. Dispose disposes the
 * pipe stream passed to the constructor.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Notifications
{
    public sealed class NotificationsPipeHandler : IPipeHandler, IDisposable
    {
        private readonly PipeStream m_PipeStream;
        private readonly ILogger m_Log;

        public IPipeContext PipeContext { get; } = new PipeContext();

        public NotificationsPipeHandler(ILogger logger, PipeStream pipeStream)
        {
            m_Log = logger;
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));
        }

        public async Task StartAcceptRequests(CancellationToken cancellationToken = default)
        {
            // The buffer is reused on every read and its contents are never inspected.
            byte[] buffer = new byte[4096];

            try
            {
                while (!cancellationToken.IsCancellationRequested && m_PipeStream.IsConnected)
                {
                    // Cancelling the token during this delay or the read throws
                    // OperationCanceledException, which is swallowed below so the method ends
                    // normally.
                    await Task.Delay(100, cancellationToken);
                    int len = await m_PipeStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    // A zero-byte read means the client closed its end of the pipe.
                    if (len == 0)
                    {
                        break;
                    }
                    // Client is not expected to send any messages at the moment
                }
            }
            // When we cancel reading due to timeout or server stopping, just exit gracefully
            catch (OperationCanceledException) { }
            catch (IOException ex)
            {
                //Pipe was closed, nothing more to for this session
                if (ex.InnerException is SocketException {SocketErrorCode: SocketError.ConnectionReset} socketEx)
                {
                    // Where .NET backs pipes with sockets, a client going away shows up as an
                    // IOException wrapping a ConnectionReset SocketException; that case ends
                    // quietly, while any other IOException is rethrown to the caller.
                    m_Log.LogInformation(socketEx, "Notification channel with sessionId: {SessionId} was closed while waiting for incoming messages", PipeContext.SessionId);
                    return;
                }
                throw;
            }
            // Reached after a loop exit or a cancellation, but not after the reset return or a
            // rethrow.
            m_Log.LogInformation("Notification channel with sessionId: {SessionId} is shutting down", PipeContext.SessionId);

        }

        public void SendMessage(byte[] responseBuffer, int offset = 0, int? count = null)
        {
            // A message for a client that is no longer connected is dropped without any log.
            if (!m_PipeStream.IsConnected)
            {
                return;
            }

            try
            {
                m_PipeStream.WriteMessage(responseBuffer, offset, count);
            }
            catch (Exception ex)
            {
                m_Log.LogError(ex, "An error occurred while sending notification to client");
            }
        }

        /// <summary>
        /// Unlike SendMessage, IOException is logged at Information level, with the exception
        /// attached only when Debug logging is enabled; other exceptions are logged as errors.
        /// </summary>
        public async Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null, CancellationToken ct = default)
        {
            if (!m_PipeStream.IsConnected)
            {
                return;
            }

            try
            {
                await m_PipeStream.WriteMessageAsync(messageBytes, offset, count, ct);
            }
            catch (IOException ex)
            {
                //Try to write to pipe will thrown exception if client has shut down the connection (closed pipe)
                m_Log.LogInformation(m_Log.IsEnabled(LogLevel.Debug) ? ex : null, "Notification channel with sessionId: {SessionId} was closed by the client while sending notification", PipeContext.SessionId);
            }
            catch (Exception ex)
            {
                m_Log.LogError(ex, "An error occurred while sending async notification to client");
            }
        }

        public void Dispose()
        {
            try
            {
                // Exceptions from disposing the stream are logged as warnings so that Dispose
                // itself does not throw.
                m_PipeStream.Dispose();
            }
            catch (Exception ex)
            {
                m_Log.LogWarning(ex, "Exception caught while disposing client stream");
            }
        }
    }
}
