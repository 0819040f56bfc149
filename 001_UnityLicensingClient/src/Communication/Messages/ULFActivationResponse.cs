#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a ULFActivationRequest, carrying no fields beyond the base Response.
    /// </summary>
    public class ULFActivationResponse : Response
    {
    }
}
