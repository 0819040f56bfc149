#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// One granted entitlement of a group. Equal values count as the same entitlement.
    /// </summary>
    public record EntitlementInfo
    {
        public string EntitlementId { get; set; }
        public int Count { get; set; }
        public string CustomData { get; set; }
        public bool IsPackage { get; set; }
    }
}
