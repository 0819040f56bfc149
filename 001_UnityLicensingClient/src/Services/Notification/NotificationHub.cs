/*
 * Keeps the set of connected pipe handlers and broadcasts serialized notifications to them.
 * ConnectClient and DisconnectClient add and remove handlers under a single-slot semaphore.
 * SendNotification holds the same semaphore for the whole send, so the set cannot change
 * mid-broadcast and two notifications never write to the pipes at once. Send failures are logged
 * and reported to analytics rather than thrown to the caller.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Notifications;

namespace Unity.Licensing.Client.Services.Notification;

public sealed class NotificationHub : INotificationHub, IDisposable
{
    readonly ILogger<NotificationHub> m_Logger;
    readonly ISet<IPipeHandler> m_Connections;
    readonly ISerializer m_Serializer;
    readonly SemaphoreSlim m_ConnectionsLock; //locks both the connections hashset and the pipe stream writing (in case messages are sent at the same time)

    /// <inheritdoc/>
    public event EventHandler<IPipeContext>? ClientConnected;

    /// <summary>
    /// Constructs a new <see cref="NotificationHub"/> instance
    /// </summary>
    /// <param name="logger">The application's logger</param>
    /// <param name="licensingClientState">Provides reference to the Licensing Client's current state</param>
    public NotificationHub(ILogger<NotificationHub> logger, ILicensingClientState licensingClientState)
    {
        m_Logger = logger;
        m_Connections = new HashSet<IPipeHandler>();
        m_Serializer = new JsonSerializer();
        // An initial count of 1 makes the semaphore a mutual-exclusion lock, and WaitAsync lets
        // SendNotification hold it across awaits, which a lock statement cannot do.
        m_ConnectionsLock = new SemaphoreSlim(1);
    }

    /// <inheritdoc />
    public int ClientCount => m_Connections.Count;

    /// <inheritdoc />
    public ISet<IPipeHandler> Connections => m_Connections;

    /// <inheritdoc/>
    public void ConnectClient(object? sender, IPipeHandler pipeHandler)
    {
        m_ConnectionsLock.Wait();

        m_Connections.Add(pipeHandler);

        m_ConnectionsLock.Release();

        // send notification when a new client is connected
        m_Logger.LogDebug("New notification client connected");
        // Raised after the lock is released, so a subscriber can call SendNotification for the new
        // client without blocking on the non-reentrant semaphore.
        ClientConnected?.Invoke(this, pipeHandler.PipeContext);
    }

    /// <inheritdoc />
    public void DisconnectClient(object? sender, IPipeHandler pipeHandler)
    {
        m_ConnectionsLock.Wait();

        m_Connections.Remove(pipeHandler);

        m_ConnectionsLock.Release();

        m_Logger.LogDebug("Notification client disconnected");
    }

    public async Task SendNotification<TNotification>(TNotification notification, IPipeContext? optionalTargetPipe = null) where TNotification : global::Unity.Licensing.Ipc.Notifications.Notification
    {
        // Returns before serializing when nobody is listening.
        if (m_Connections.Count == 0)
        {
            m_Logger.LogDebug("No notification client found. Skipping notification ({Notification})", notification);
            return;
        }

        if (optionalTargetPipe != null)
        {
            m_Logger.LogInformation("Sending notification to specific client: {Notification}", notification);
        }
        else
        {
            // With a Count of 1 the log says "client", and with 2 or more it says "clients".
            var clientText = (m_Connections.Count > 1)? "clients" : "client";
            m_Logger.LogInformation("Sending notification to {m_Connections.Count} " + clientText + ": {Notification}", m_Connections.Count, notification);
        }

        try
        {
            await m_ConnectionsLock.WaitAsync();
            // Serialized once, and the same payload goes to every matching handler.
            var serializedNotification = m_Serializer.Serialize(notification);
            // With a target pipe, only handlers whose PipeContext equals it receive the message.
            // Without one, every handler does. The sends run concurrently, and WhenAll faults if
            // any of them fails.
            await Task.WhenAll(m_Connections.Where(handler => optionalTargetPipe == null || optionalTargetPipe.Equals(handler.PipeContext)).Select(handler => handler.SendMessageAsync(serializedNotification))).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            m_Logger.LogError(e, "An error occurred while sending a notification");
            LicensingClientAnalytics.SendIpcError($"Send notification error: {e.Message}");
        }
        finally
        {
            m_ConnectionsLock.Release();
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        m_ConnectionsLock?.Dispose();
    }
}
