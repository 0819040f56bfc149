#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Base of every pipe message. The serializer uses MessageType to pick the concrete class.
    /// </summary>
    public abstract class Message
    {
        public string MessageType { get; set; }

        /// <summary>
        /// Chosen by the client and echoed back in the matching response.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The class name is the message type, so each concrete message names itself.
        /// </summary>
        protected Message()
        {
            MessageType = GetType().Name;
        }

        protected Message(string messageType)
        {
            MessageType = messageType;
        }
    }
}
