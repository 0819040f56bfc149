#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to return a borrowed lease, optionally falling back to a floating lease.
    /// </summary>
    public class ReturnBorrowRequest : Message
    {
        public string LeaseToken { get; set; }
        public bool IsFloatingFallbackRequired { get; set; }
    }
}
