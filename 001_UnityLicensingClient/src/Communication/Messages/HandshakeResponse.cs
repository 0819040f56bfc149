/*
 * Reply to a handshake with the agreed protocol version, the session id, a context map and
 * identifiers. It inherits the response code and status from Response.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class HandshakeResponse : Response
    {
        public const string ResponseMessageType = "HandshakeResponse";

        public string ProtocolVersion { get; set; }
        public string SessionId { get; set; }
        public IReadOnlyDictionary<string, string> Context { get; set; }
        public string AssemblyProductVersion { get; set; }
        public string MachineId { get; set; }
        public string CorrelationId { get; set; }
    }
}
