#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Outcome of one item of a multi-status response, such as one license type or one group.
    /// </summary>
    public class SubStatus
    {
        public string Id { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
