#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a BorrowLicenseRequest, carrying no fields beyond the base Response.
    /// </summary>
    public class BorrowLicenseResponse : Response
    {
    }
}
