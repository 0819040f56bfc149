#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks whether a serial number is valid.
    /// </summary>
    public class SerialNumberValidationRequest : Message
    {
        public string Serial { get; set; }
    }
}
