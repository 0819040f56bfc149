/*
 * Named pipe server that serves several clients at once, one listener task per pipe instance.
 * Start clears a stale pipe path, or refuses on Windows if the pipe exists. It then launches a
 * listener and blocks until that listener has created its stream. Once a client connects, each
 * listener starts the next listener and then serves the client through a handler from the factory,
 * so one unconnected instance is normally waiting. m_ConnectionCount counts live listener tasks,
 * including the waiting one, and is checked against maxConnections + 1. A shared cancellation
 * token stops all listeners, and Dispose waits briefly for them before force-disposing active
 * connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    /// <summary>
    ///     Client can disconnect and reconnect without losing track of the state within the server
    /// </summary>
    public abstract class MultiClientPipeServerBase : IDisposable
    {
        // Support a maximum amount of simultaneous connected clients. Keep one extra unconnected named pipe open at all times
        // so further clients can find a free named pipe. (if max connections are reach, new connections will be close()
        private const int k_PipeServerBufferSize = 16384;
        /// <summary>
        /// Concrete subclass name, reported to analytics as the IPC server type.
        /// </summary>
        private readonly string m_IpcServerType;
        private readonly IPipeHandlerFactory m_PipeHandlerFactory;
        private readonly string m_PipeName;
        private readonly int m_MaxConnections;
        /// <summary>
        /// True only while a listener is awaiting WaitForConnectionAsync.
        /// </summary>
        private bool _isWaitingForConnection;
        /// <summary>
        /// Start blocks on this until a listener has created its stream, or a listener has ended.
        /// </summary>
        private readonly ManualResetEvent m_WaitingForConnection = new ManualResetEvent(false);

        /// <summary>
        /// Connections currently being served, keyed by pipe number, so DisposeServer can force
        /// them closed.
        /// </summary>
        private ConcurrentDictionary<long, PipeConnection>
            m_ActiveConnections = new ConcurrentDictionary<long, PipeConnection>();

        internal CancellationTokenSource m_CancelServer = new CancellationTokenSource();
        /// <summary>
        /// Incremented per listener task; used in logs and as the key in m_ActiveConnections.
        /// </summary>
        private long m_PipeNumber;
        /// <summary>
        /// Incremented when each listener task starts and decremented in its finally, so it
        /// includes the listener still waiting.
        /// </summary>
        private int m_ConnectionCount;
        public bool IsWaitingForConnection => _isWaitingForConnection;
        /// <summary>
        /// CompareExchange with equal values is an atomic read of the counter.
        /// </summary>
        internal int ConnectionCount => Interlocked.CompareExchange(ref m_ConnectionCount, 0, 0);
        
        /// <summary>
        /// Occured when a new client connect to the licensing client that owns this pipe node.
        /// </summary>
        public event EventHandler<IPipeHandler> PipeConnected;
        internal void OnPipeConnected(IPipeHandler pipeHandler)
        {
            // Raised synchronously on the listener task before requests are accepted. An exception
            // from a subscriber aborts that connection through the outer catch.
            PipeConnected?.Invoke(this, pipeHandler);
        }

        /// <summary>
        /// Occured when client(s) lost connection after a period of time.
        /// </summary>
        public event EventHandler<IPipeHandler> PipeDisconnected;
        internal void OnPipeDisconnected(IPipeHandler pipeHandler)
        {
            // Raised from the finally after the accept loop ends, before the connection is
            // disposed.
            PipeDisconnected?.Invoke(this, pipeHandler);
        }

        static MultiClientPipeServerBase()
        {
            // Runs once per process before the type is first used. It raises the worker-thread
            // minimum to 50 per processor and the I/O completion minimum to one per processor, so
            // the pool does not throttle thread creation under many connections.
            ThreadPool.SetMinThreads(50 * Environment.ProcessorCount, Environment.ProcessorCount);
        }

        protected MultiClientPipeServerBase(ILogger logger, string pipeName,
            IPipeHandlerFactory pipeHandlerFactory, int maxConnections = 20)
        {
            Log = logger;
            m_IpcServerType = GetType().Name;

            // A whitespace-only name is also rejected, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(pipeName))
                throw new ArgumentNullException(nameof(pipeName));

            if (pipeHandlerFactory == null)
                throw new ArgumentNullException(nameof(pipeHandlerFactory));

            if (maxConnections <= 0)
                throw new ArgumentException("maxConnections should be greater than 0");

            m_PipeName = pipeName;
            m_PipeHandlerFactory = pipeHandlerFactory;

            // Add 1 more pipe to never run out of pipe
            m_MaxConnections = maxConnections + 1;
        }
        
        protected ILogger Log { get; }
        protected abstract string GetDefaultPipeName { get; }
        protected abstract PipeDirection PipeDirection { get; }

        /// <remarks>This call is blocking until a client connects.</remarks>
        public void Start()
        {
            Log.LogInformation("Starting named pipe server (on thread: {CurrentThreadManagedThreadId})", Environment.CurrentManagedThreadId);

            var path = PlatformHelper.GetPipeFullPath(m_PipeName);
            var pipeIsAlreadyOpened = PlatformHelper.PipeIsAlreadyOpened(m_PipeName);
            // On Windows an existing pipe means another server holds the name. On other platforms
            // a leftover path is deleted; a failed delete throws after the warning below is
            // logged.
            if (PlatformHelper.RuntimeInfo.IsWindows && pipeIsAlreadyOpened)
            {
                throw new InvalidOperationException($"Named pipe {m_PipeName} already exists");
            }

            //Remove the pipe before continue
            if (!PlatformHelper.RuntimeInfo.IsWindows)
            {
                try
                {
                    File.Delete(path);
                }
                finally
                {
                    if (File.Exists(path))
                        Log.LogWarning("{PipeName} still exists after delete attempt", m_PipeName);
                }
            }

            // ListenToConnection returns at once. The wait then holds Start until the first
            // listener has created its stream and is about to wait for a client.
            ListenToConnection(m_CancelServer.Token);
            m_WaitingForConnection.WaitOne();
            Log.LogInformation("Named pipe server started");
            LicensingClientAnalytics.SendIpcStartListeningEvent(m_IpcServerType, IsOnPrimaryChannel());
        }

        public bool IsOnPrimaryChannel()
        {
            // The primary channel is the one whose name matches the subclass default, ignoring
            // case.
            return m_PipeName.Equals(GetDefaultPipeName, StringComparison.OrdinalIgnoreCase);
        }

        private void ListenToConnection(CancellationToken token)
        {
            // The returned task is not awaited, so the caller continues immediately and nothing
            // here observes the listener's exceptions.
            Task.Factory
                .StartNew(async () => { await StartServerTaskAsync(token); },
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Current).ConfigureAwait(false);
        }

        internal async Task StartServerTaskAsync(CancellationToken token)
        {
            // Counted before the stream exists, so a listener counts toward the limit for its
            // whole life.
            Interlocked.Increment(ref m_ConnectionCount);
            var localPipeNumber = Interlocked.Increment(ref m_PipeNumber);

            try
            {
                // The instance limit is m_MaxConnections. An IOException from creating the stream,
                // for example when that limit is exceeded, reaches the catch below and stops the
                // whole server.
                var server = new NamedPipeServerStream(
                    PlatformHelper.GetServerPipePath(m_PipeName),
                    PipeDirection,
                    m_MaxConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                    k_PipeServerBufferSize,
                    k_PipeServerBufferSize);
                try
                {
                    m_WaitingForConnection.Set();

                    Log.LogInformation("Waiting for a connection (pipe #{LocalPipeNumber})", localPipeNumber);

                    try
                    {
                        _isWaitingForConnection = true;
                        await server.WaitForConnectionAsync(token);
                    }
                    catch (Exception e)
                    {
                        // On cancellation the listener exits quietly. Otherwise it logs, waits 10
                        // ms, starts a replacement and returns, so the finally blocks dispose this
                        // stream and decrement the count.
                        if (token.IsCancellationRequested)
                            return;

                        Log.LogError(e,
                            "An error occurred while waiting for a connection (pipe #{LocalPipeNumber}). Will continue listening for new connections",
                            localPipeNumber);

                        LicensingClientAnalytics.SendIpcError($"An error occurred while waiting for a connection: {e.Message}",
                            new Dictionary<string, object> { ["pipeNumber"] = localPipeNumber });

                        await Task.Delay(10, token);
                        ListenToConnection(token);
                        return;
                    }
                    finally
                    {
                        _isWaitingForConnection = false;
                    }

                    if (token.IsCancellationRequested)
                    {
                        Log.LogInformation("Shutting down (pipe #{LocalPipeNumber})", localPipeNumber);
                    }
                    else if (ConnectionCount >= m_MaxConnections)
                    {
                        Log.LogWarning(
                            "Maximum connection reach {ConnectionCount}. Disconnect and Closing (pipe #{LocalPipeNumber})",
                            ConnectionCount, localPipeNumber);
                        LicensingClientAnalytics.SendIpcError($"Maximum connection reach {ConnectionCount}",
                            new Dictionary<string, object> { ["pipeNumber"] = localPipeNumber });
                        // The rejected client is dropped, and a new listener replaces this one,
                        // keeping an instance available for later clients.
                        server.Disconnect();
                        server.Close();
                        ListenToConnection(token);
                    }
                    else
                    {
                        // The next listener starts before this client is served, so a free
                        // instance waits for the whole life of this connection.
                        ListenToConnection(token);
                        using var connection = m_PipeHandlerFactory.CreatePipeHandler(server);

                        using var connectionSpan = LicensingClientAnalytics.IpcConnectionSpan(
                            ConnectionCount,
                            connection.Handler.PipeContext.SessionId,
                            m_IpcServerType
                        );
                        // Forwards pipe context updates to the analytics span while the connection
                        // lasts.
                        connection.Handler.PipeContext.OnPipeContextUpdated += connectionSpan.UpdateIpcContext;

                        // Pipe numbers are unique per listener, so this adds an entry; the update
                        // branch only replaces on a repeated key.
                        m_ActiveConnections.AddOrUpdate(localPipeNumber, _ => connection, (_, old) => connection);
                        OnPipeConnected(connection.Handler);
                        Log.LogInformation("A new client is connecting (pipe #{LocalPipeNumber})", localPipeNumber);
                        try
                        {
                            await connection.Handler.StartAcceptRequests(token);
                        }
                        finally
                        {
                            Log.LogInformation("Connection closed (pipe #{LocalPipeNumber})", localPipeNumber);
                            OnPipeDisconnected(connection.Handler);
                        }
                    }
                }
                finally
                {
                    // The stream is disposed whichever branch above was taken.
                    if (server != null) 
                        await server.DisposeAsync();
                }
            }
            catch (IOException e)
            {
                Log.LogError(e, "PipeServer limit has reached. Max permitted={MaxConnections}",
                    m_MaxConnections);
                Log.LogError("The server will close");
                // Cancelling the shared token stops every listener, not only this one, before the
                // exception is rethrown.
                m_CancelServer.Cancel();
                throw;
            }
            catch (OperationCanceledException)
            {
                Log.LogInformation("Server shutting down: aborting connection (pipe #{LocalPipeNumber})",
                    localPipeNumber);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Unhandled exception occurred (pipe #{LocalPipeNumber}); aborting connection",
                    localPipeNumber);
                // Aggregate exceptions are flattened so each inner error is reported to analytics
                // separately.
                if (ex is AggregateException ae)
                {
                    foreach (var exception in ae.Flatten().InnerExceptions)
                    {
                        LicensingClientAnalytics.SendIpcError($"{exception.Message}, {exception.Source}");
                    }
                }
                else
                {
                    LicensingClientAnalytics.SendIpcError(ex.Message);
                }

                throw;
            }
            finally
            {
                Interlocked.Decrement(ref m_ConnectionCount);
                // Removes this listener's connection, if it was serving one, so DisposeServer does
                // not force-close it again.
                m_ActiveConnections.TryRemove(localPipeNumber, out var connection);
                connection?.Dispose();

                // Also set here so Start does not block forever if the listener fails before it
                // reaches the earlier Set. Set last, as a timed-out Dispose may have disposed it.
                m_WaitingForConnection.Set();
            }
        }

        private void DisposeServer()
        {
            Log.LogInformation("Named pipe server is shutting down (thread: {CurrentThreadManagedThreadId})", Environment.CurrentManagedThreadId);

            // Cancellation ends waiting listeners and running accept loops, and each listener then
            // decrements the count.
            if (!m_CancelServer.IsCancellationRequested)
                m_CancelServer.Cancel();

            // Spins for up to two seconds for every listener to finish. On timeout, the remaining
            // active connections are disposed directly.
            if (!SpinWait.SpinUntil(() => m_ConnectionCount == 0, TimeSpan.FromSeconds(2)))
            {
                Log.LogWarning("Timed-out waiting for connections to close. Now disposing open pipes");
                // Force close of the pipe
                m_ActiveConnections.Values.ToList().ForEach(x => x.Dispose());
            }

            Log.LogInformation("Named pipe server has shutdown");

            // Disposed only after the wait above, since listeners still read the token and set the
            // event while they finish.
            m_CancelServer.Dispose();
            m_WaitingForConnection.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            // When called from the finalizer nothing is released, since the objects DisposeServer
            // touches may already have been finalized.
            if (!disposing)
                return;

            DisposeServer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MultiClientPipeServerBase()
        {
            Dispose(false);
        }
    }
}
