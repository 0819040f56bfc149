using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Answers a handshake with the agreed version, a session id and extra context pairs.
    /// </summary>
    internal class HandshakeResponse : Response
    {
        public const string ResponseMessageType = "HandshakeResponse";

        public string ProtocolVersion { get; set; }
        public string SessionId { get; set; }
        public IReadOnlyDictionary<string, string> Context { get; set; }
    }
}
