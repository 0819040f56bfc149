/*
 * Response mapping entitlement names to string values. Its default MessageType, the class name,
 * equals ResponseMessageType.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementsResponse : Response
    {
        public const string ResponseMessageType = "EntitlementsResponse";

        public IReadOnlyDictionary<string, string> Entitlements { get; set; }
    }
}
