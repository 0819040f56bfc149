#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// One seat of an organization, and whether this machine holds it.
    /// </summary>
    public class Seat
    {
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string SubscriptionName { get; set; }
        public string SeatId { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public int ActivationsLeft { get; set; }
        public bool IsActivatedOnThisMachine { get; set; }
    }
}
