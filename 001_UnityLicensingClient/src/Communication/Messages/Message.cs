#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Base of every pipe message. The serializer uses MessageType to pick the concrete class.
    /// </summary>
    internal abstract class Message
    {
        public string MessageType { get; set; }
    }
}
