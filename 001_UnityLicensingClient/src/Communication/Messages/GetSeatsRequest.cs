#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks for the seats of an organization.
    /// </summary>
    public class GetSeatsRequest : Message
    {
        public string orgId { get; set; }
    }
}
