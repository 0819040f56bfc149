using Unity.Licensing.Ipc.Messages;

#nullable disable

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Base of every message the server pushes on the notifications pipe; like requests, its
    /// message type is its class name.
    /// </summary>
    public abstract class Notification : Message
    {
    }

    /// <summary>
    /// A notification whose payload is sent as "details".
    /// </summary>
    public abstract class Notification<TDetails> : Notification
    {
        public TDetails Details { get; set; }
    }
}
