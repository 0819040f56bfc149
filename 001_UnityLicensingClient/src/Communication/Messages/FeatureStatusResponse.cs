#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to a FeatureStatusRequest; the status is in the code and text.
    /// </summary>
    public class FeatureStatusResponse : Response
    {
    }
}
