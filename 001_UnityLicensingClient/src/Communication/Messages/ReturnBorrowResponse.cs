#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a ReturnBorrowRequest, carrying no fields beyond the base Response.
    /// </summary>
    public class ReturnBorrowResponse : Response
    {
    }
}
