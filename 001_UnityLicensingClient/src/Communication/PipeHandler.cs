/*
 * Base for a per-connection handler wrapping one pipe stream. StartAcceptRequests reads messages
 * from the stream in a loop and passes each one to the subclass's HandleRequest. Responses go back
 * through the same stream via SendMessage or SendMessageAsync. The accept loop ends on end of
 * messages, cancellation or an exception, and it logs but never rethrows. Dispose disposes the
 * stream, which also ends a running accept loop through its IOException or ObjectDisposedException
 * path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    abstract class PipeHandler : IPipeHandler
    {
        protected readonly ILogger m_Log;
        private readonly System.IO.Stream m_PipeStream;

        protected PipeHandler(ILogger logger, System.IO.Stream pipeStream)
        {
            m_Log = logger;
            // Only the stream is checked for null; the logger is used as given.
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));
            // PipeContext's initializer runs before the constructor body, so SessionId is already
            // available here.
            m_Log.LogInformation("new pipe session: {PipeContext.SessionId}", PipeContext.SessionId);
            RequestNumber = 0;
        }

        /// <summary>
        /// Counts messages handed to HandleRequest over this handler's life; it is incremented
        /// before the call, so the first request sees 1.
        /// </summary>
        protected int RequestNumber { get; private set; }

        public abstract void HandleRequest(byte[] messageBytes);
        public IPipeContext PipeContext { get; } = new PipeContext();

        public async Task StartAcceptRequests(CancellationToken cancellationToken = default)
        {
            m_Log.LogInformation("Start accepting requests");
            try
            {
                await foreach (var messageBuffer in m_PipeStream.GetMessagesAsync(cancellationToken))
                {
                    // Checked between messages, so a message read after cancellation is dropped
                    // rather than handled.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    RequestNumber++;
                    // HandleRequest runs inline, so the next message is not read until it returns.
                    // An exception from it ends the loop through the catch blocks below.
                    HandleRequest(messageBuffer);
                }

                m_Log.LogInformation("Detected client disconnect");
            }
            catch (OperationCanceledException)
            {
                // Operation was cancelled by server. Exiting...
            }
            catch (Exception ex)
            {
                // When the stream was disposed of by the server, it will result in the following exceptions.
                // Disposed of server streams are expected so we just log a different information
                if (ex is System.IO.IOException || ex is ObjectDisposedException)
                {
                    // The early return still runs the finally block, so the end message is logged
                    // on every path.
                    m_Log.LogError(ex, "Caught exception {ErrorType} while waiting for client requests, stream must have been disposed of by the server", ex.GetType().Name);
                    return;
                }
                // Unexpected exceptions are logged and swallowed, so the returned task completes
                // normally whatever ended the loop.
                m_Log.LogError(ex, "Caught unexpected exception {ErrorType} while waiting for client requests", ex.GetType().Name);
            }
            finally
            {
                m_Log.LogInformation("End accepting requests");
            }
        }

        public void SendMessage(byte[] responseBuffer, int offset = 0, int? count = null)
        {
            // The count defaults to the rest of the buffer after offset; for example, a 10-byte
            // buffer with offset 4 sends 6 bytes.
            Write(responseBuffer, offset, count ?? responseBuffer.Length - offset);
        }

        public Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null,
            CancellationToken ct = default)
        {
            return WriteAsync(messageBytes, offset, count ?? messageBytes.Length - offset, ct);
        }

        private void Write(byte[] buffer, int index, int length)
        {
            var contentLength = length - index;
            // The IsEnabled guard skips building log arguments when Debug logging is off.
            if (m_Log.IsEnabled(LogLevel.Debug))
                m_Log.LogDebug("Sending {ContentLength} bytes to client ...", contentLength);
            m_PipeStream.WriteMessage(buffer, index, length);
            if (m_Log.IsEnabled(LogLevel.Debug))
                m_Log.LogDebug("{ContentLength} bytes sent to client ", contentLength);
        }

        private async Task WriteAsync(byte[] buffer, int index, int length, CancellationToken ct = default)
        {
            var contentLength = length - index;
            if (m_Log.IsEnabled(LogLevel.Debug))
                m_Log.LogDebug("Sending {ContentLength} bytes to client (async) ...", contentLength);

            try
            {
                await m_PipeStream.WriteMessageAsync(buffer, index, length, ct);
            }
            catch (System.IO.IOException ex)
            {
                // The exception object is attached only at Debug level, so normal logs record the
                // closed channel without a stack trace.
                m_Log.LogInformation(m_Log.IsEnabled(LogLevel.Debug) ? ex : null,
                    "Channel with sessionId: {SessionId} was closed by the client while attempting to write",
                    PipeContext.SessionId);
            }
            catch (System.Exception ex)
            {
                // Neither catch rethrows, so the returned task succeeds even when the send failed,
                // and the debug "sent" line below still logs.
                m_Log.LogError(ex, "An error occurred while sending async notification to client");
            }

            if (m_Log.IsEnabled(LogLevel.Debug))
                m_Log.LogDebug("{ContentLength} bytes sent to client (async)", contentLength);
        }

        public void Dispose()
        {
            try
            {
                m_Log.LogInformation("Disposing named pipe");
                m_PipeStream.Dispose();
            }
            catch (Exception ex)
            {
                // Disposal errors are logged as a warning and not propagated to the caller.
                m_Log.LogWarning(ex, "Exception caught while disposing client stream");
            }
        }
    }
}
