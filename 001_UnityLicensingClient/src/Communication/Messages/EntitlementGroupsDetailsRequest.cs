#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks for the details of every entitlement group known to the client.
    /// </summary>
    public class EntitlementGroupsDetailsRequest : Message
    {
    }
}
