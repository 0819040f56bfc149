#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an AccessTokenRequest, carrying no fields beyond the base Response.
    /// </summary>
    public class AccessTokenResponse : Response
    {
    }
}
