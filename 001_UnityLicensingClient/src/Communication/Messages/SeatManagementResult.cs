#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Outcome of activating or deactivating one seat.
    /// </summary>
    public class SeatManagementResult : SubStatus
    {
        public string SeatId { get; set; }
    }
}
