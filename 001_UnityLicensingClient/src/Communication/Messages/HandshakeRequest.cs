#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// The first message on a connection, where the client states its protocol version.
    /// </summary>
    internal class HandshakeRequest : Message
    {
        public const string RequestMessageType = "HandshakeRequest";

        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
    }
}
