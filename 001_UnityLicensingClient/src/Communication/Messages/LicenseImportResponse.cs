#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a LicenseImportRequest, carrying no fields beyond the base Response.
    /// </summary>
    public class LicenseImportResponse : Response
    {
    }
}
