#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to import a license file (.ulf or .xml) from the given path.
    /// </summary>
    public class LicenseImportRequest : Message
    {
        public string LicensePath { get; set; }
    }
}
