#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to write a serial-based license activation file.
    /// </summary>
    public class AlfGenerationRequest : Message
    {
        public string FilePath { get; set; }
        public string UnityVersion { get; set; }
    }
}
