/*
 * Carries a token value with its expiration. The class name equals RequestMessageType, so the
 * default MessageType matches.
 */
#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class AccessTokenRequest : Message
    {
        public const string RequestMessageType = "AccessTokenRequest";

        public string Value { get; set; }
        public double Expiration { get; set; }
    }
}
