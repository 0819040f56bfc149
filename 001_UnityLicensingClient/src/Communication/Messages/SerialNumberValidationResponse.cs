#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a SerialNumberValidationRequest.
    /// </summary>
    public class SerialNumberValidationResponse : Response
    {
        public bool IsValid { get; set; }
    }
}
