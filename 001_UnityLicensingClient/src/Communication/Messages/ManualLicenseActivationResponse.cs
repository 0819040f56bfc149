#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a ManualLicenseActivationRequest, with the path of the file written.
    /// </summary>
    public class ManualLicenseActivationResponse : Response
    {
        public string FilePath { get; set; }
    }
}
