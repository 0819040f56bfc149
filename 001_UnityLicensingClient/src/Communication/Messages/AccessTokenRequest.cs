#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Sent by a client to hand over an access token.
    /// </summary>
    internal class AccessTokenRequest : Message
    {
        public const string RequestMessageType = "AccessTokenRequest";

        public string Value { get; set; }
        public double Expiration { get; set; }
    }
}
