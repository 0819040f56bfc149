/*
 * Opens a session by sending the client's protocol version, its user agent and a correlation id.
 * The serializer finds it by RequestMessageType.
 */
#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class HandshakeRequest : Message
    {
        public const string RequestMessageType = "HandshakeRequest";

        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
        public string ExternalCorrelationId { get; set; }
    }
}
