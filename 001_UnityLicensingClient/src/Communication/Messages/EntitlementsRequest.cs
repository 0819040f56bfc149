/*
 * Lists entitlement names as strings. The class name matches RequestMessageType, the key the
 * serializer registers it under.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementsRequest : Message
    {
        public const string RequestMessageType = "EntitlementsRequest";

        public IEnumerable<string> Entitlements { get; set; }
    }
}
