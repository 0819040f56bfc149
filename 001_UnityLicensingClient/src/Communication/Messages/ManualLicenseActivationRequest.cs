#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to write a license activation file for manual activation.
    /// </summary>
    public class ManualLicenseActivationRequest : Message
    {
        public string FilePath { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }
}
