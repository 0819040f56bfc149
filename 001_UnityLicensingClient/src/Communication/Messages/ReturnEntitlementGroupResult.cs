#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Outcome of returning one entitlement group.
    /// </summary>
    public class ReturnEntitlementGroupResult
    {
        public string EntitlementGroupId { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
