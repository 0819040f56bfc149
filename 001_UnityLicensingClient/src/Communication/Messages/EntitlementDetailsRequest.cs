using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks which groups grant the given entitlement and package ids.
    /// </summary>
    public class EntitlementDetailsRequest : Message
    {
        public HashSet<string> EntitlementIds { get; set; }
        public HashSet<string> PackageEntitlementIds { get; set; }
        public bool IncludeCustomData { get; set; }
    }
}
