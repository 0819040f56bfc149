/*
 * Runs the client as a long-lived IPC server. It takes a machine-wide mutex named after the pipe
 * so that only one instance runs, starts a request pipe server and a notifications pipe server,
 * and then blocks until m_ShouldExit is set. Connect and disconnect events keep a live-connection
 * count. When the count drops to zero, an exit timer is armed unless auto shutdown is off, and a
 * new connection disarms it. Ctrl-C, the timer and ExitProgram all end the wait, after which the
 * finally block disposes the servers. Started is signalled once both servers are listening, so
 * callers can wait for readiness.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.CommandExecutors.Startup;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Notifications;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client;

class PipeServerExecutor : IExecutor
{
    private readonly ManualResetEvent m_ShouldExit = new ManualResetEvent(false);
    private readonly ManualResetEvent m_Started = new ManualResetEvent(false);
    public WaitHandle Started => m_Started;
    /// <summary>
    /// Created disabled; only TryStartExitTimer enables it, and its Elapsed handler ends the server
    /// through ExitProgram.
    /// </summary>
    private System.Timers.Timer m_ExitTimer;
    private readonly TextWriter m_Output;
    private readonly ILogger<PipeServerExecutor> m_Logger;
    private readonly ILicensingClientConfiguration m_LicensingClientConfiguration;
    private readonly IMultiClientPipeServerFactory<MultiClientPipeServer> m_ServerFactory;
    private readonly IMultiClientPipeServerFactory<NotificationsPipeServer> m_NotificationServerFactory;
    private readonly string m_PipeName;
    private readonly PipeServerInitializer m_PipeServerInitializer;
    private readonly bool m_DisableAutoShutdown;
    /// <summary>
    /// Both servers stay null until RunAsync creates them, and stay null for good if the mutex
    /// cannot be taken.
    /// </summary>
    internal MultiClientPipeServer m_Server;
    internal NotificationsPipeServer m_NotificationServer;
    /// <summary>
    /// Read and written only inside lock(m_ExitTimer), so a connect and a disconnect can never
    /// interleave between the count change and the timer change.
    /// </summary>
    private int m_ConnectionCount;

    public PipeServerExecutor(Options opts, TextWriter consoleOut, ILogger<PipeServerExecutor> logger, ILicensingClientConfiguration licensingClientConfiguration,
        IMultiClientPipeServerFactory<MultiClientPipeServer> serverFactory, IMultiClientPipeServerFactory<NotificationsPipeServer> notificationServerFactory, PipeServerInitializer pipeServerInitializer)
    {
        m_Output = consoleOut;
        m_Logger = logger;
        m_LicensingClientConfiguration = licensingClientConfiguration;
        m_ServerFactory = serverFactory;
        m_NotificationServerFactory = notificationServerFactory;
        m_PipeServerInitializer = pipeServerInitializer;
        m_PipeName = opts.NamedPipe;
        m_DisableAutoShutdown = opts.DisableAutoShutdown;
        m_ShouldExit.Reset();

        m_ExitTimer = new System.Timers.Timer();
        m_ExitTimer.Elapsed += (sender, args) =>
        {
            ExitProgram();
        };
        m_ExitTimer.Enabled = false;
    }

    public async Task<ExitCode> RunAsync()
    {
        // Disposed when RunAsync returns on any path, which releases the name so a later instance
        // can start.
        using var globalMutex = new GlobalMutex(m_Logger, m_PipeName);

        if (!globalMutex.MutexAcquired)
        {
            m_Logger.LogError("Failed to acquire global mutex {PipeName}.\nAnother instance of Unity.Licensing.Client is already running.", m_PipeName);
            m_Output.WriteLine($"Failed to acquire global mutex {m_PipeName}.\nAnother instance of Unity.Licensing.Client is already running.");
            return ExitCode.InstanceAlreadyRunning;
        }

        // Setting Cancel keeps the runtime from terminating the process on Ctrl-C, so the wait
        // ends normally and the finally block still disposes the servers.
        Console.CancelKeyPress += (sender, args) =>
        {
            args.Cancel = true;
            ExitProgram();
        };

        m_PipeServerInitializer.Initialize();

        // Makes RunAsync hand an incomplete task back to its caller before the blocking server
        // loop below starts.
        await Task.Yield();

        try
        {
            // Example: pipe "abc" gives a notifications pipe named "abc-notifications".
            var notificationServerName = $"{m_PipeName}-notifications";
            m_Server = m_ServerFactory.Create(m_PipeName, 20);
            m_NotificationServer = m_NotificationServerFactory.Create(notificationServerName, 20);
            var pipeFullPath = PlatformHelper.GetPipeFullPath(m_PipeName);

            m_Output.WriteLine("Starting IPC server.");

            // The handlers are attached before Start, so no early connection can be missed by the
            // counter.
            m_Server.PipeConnected += OnClientConnected;
            m_Server.PipeDisconnected += OnClientDisconnected;
            m_Server.Start();
            m_NotificationServer.Start();

            m_Output.WriteLine("Waiting for clients to connect on " + pipeFullPath + ", press Ctrl-C to exit.");

            // Set only after both servers have started; if either Create or Start throws, the
            // handle is never set.
            m_Started.Set();

            try
            {
                // Blocks this thread until ExitProgram sets the event.
                m_ShouldExit.WaitOne();
            }
            catch (ThreadInterruptedException)
            {
                // ignored by design
            }

            return ExitCode.Success;
        }
        catch (Exception exception)
        {
            m_Logger.LogError(exception, "An unexpected error has occurred while running the pipe server");
            m_Output.WriteLine(exception.Message);
            // Any failure while creating or starting either server ends up here.
            return ExitCode.MultiClientPipeServerStartFailed;
        }
        finally
        {
            // Null-conditional because Create may have thrown before a server was assigned.
            m_Server?.Dispose();
            m_PipeServerInitializer.Dispose();
            m_NotificationServer?.Dispose();
            this.m_ExitTimer.Dispose();
            m_Output.WriteLine("Shut down.");
        }
    }

    private void OnClientConnected(object? sender, IPipeHandler pipeHandler)
    {
        // Locks on the timer object so this code is serialized with OnClientDisconnected.
        lock (m_ExitTimer)
        {
            Interlocked.Increment(ref m_ConnectionCount);
            StopExitTimer();
        }
    }

    public MultiClientPipeServer? Server => m_Server;

    private void OnClientDisconnected(object? sender, IPipeHandler pipeHandler)
    {
        // Only the transition to zero live connections arms the exit timer, so shutdown waits
        // until the last client leaves; a connect runs either before or after this, not between.
        lock (m_ExitTimer)
        {
            if (Interlocked.Decrement(ref m_ConnectionCount) == 0)
            {
                var message = TryStartExitTimer()
                    ? "Starting licensing client's exit timer"
                    : "Auto shutdown is disabled";

                m_Logger.LogInformation("{AutoShutdownMessage}", message);
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly and from any thread: once set, the manual-reset event stays set.
    /// </summary>
    public void ExitProgram()
    {
        m_ShouldExit.Set();
    }

    /// <summary>
    /// Tries to start the exit timer.
    /// </summary>
    /// <returns>True if the exit timer was started. Otherwise false.</returns>
    public bool TryStartExitTimer()
    {
        if (m_DisableAutoShutdown)
        {
            return false;
        }

        // Example: an AutoShutdownMs of 60000 exits 60 s after the last client leaves, unless a
        // client connects first. A value of 0 exits at once, and a negative value keeps the server
        // running.
        double exitDelayMS = m_LicensingClientConfiguration.AutoShutdownMs;

        if (exitDelayMS < 0)
        {
            m_Logger.LogInformation("{AutoShutdownMs} is a negative value. Disabling auto shutdown",
                exitDelayMS);

            return false;
        }

        if (Math.Abs(exitDelayMS) < 0.001)
        {
            ExitProgram();
            return true;
        }

        // Interval is in milliseconds, so the configured value is used as is.
        m_ExitTimer.Interval = exitDelayMS;
        m_ExitTimer.Enabled = true;
        return true;
    }

    public void StopExitTimer()
    {
        // Only disarms the countdown; it does not change the connection count.
        m_ExitTimer.Enabled = false;
    }
}
