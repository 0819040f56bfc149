#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks for the status of one feature, named as in Feature.
    /// </summary>
    public class FeatureStatusRequest : Message
    {
        public string Feature { get; set; }
    }
}
