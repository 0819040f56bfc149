using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Holds a value for each requested entitlement name, keyed by that name.
    /// </summary>
    internal class EntitlementsResponse : Response
    {
        public const string ResponseMessageType = "EntitlementsResponse";

        public IReadOnlyDictionary<string, string> Entitlements { get; set; }
    }
}
