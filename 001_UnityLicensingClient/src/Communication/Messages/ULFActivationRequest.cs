#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to activate a serial-based license.
    /// </summary>
    public class ULFActivationRequest : Message
    {
        public string Serial { get; set; }
    }
}
