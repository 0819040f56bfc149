#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Sent by a client to give back a license, identified by its access token.
    /// </summary>
    internal class ReturnLicenseRequest : Message
    {
        public const string RequestMessageType = "ReturnLicenseRequest";

        public string AccessToken { get; set; }
    }
}
