using Unity.Licensing.Client.Communication;

namespace Unity.Licensing.Client.Services.Notification;

/// <summary>
/// Keeps the clients connected to the notifications pipe and sends notifications to them.
/// </summary>
public interface INotificationHub
{
    /// <summary>
    /// Raised with the client's pipe context after a client has been added.
    /// </summary>
    event EventHandler<IPipeContext> ClientConnected;

    ISet<IPipeHandler> Connections { get; }

    void ConnectClient(object sender, IPipeHandler pipeHandler);

    void DisconnectClient(object sender, IPipeHandler pipeHandler);

    /// <summary>
    /// Sends to every client, or only to the one whose context is <paramref name="optionalTargetPipe"/>.
    /// </summary>
    Task SendNotification<TNotification>(TNotification notification, IPipeContext optionalTargetPipe = null)
        where TNotification : global::Unity.Licensing.Ipc.Notifications.Notification;
}
