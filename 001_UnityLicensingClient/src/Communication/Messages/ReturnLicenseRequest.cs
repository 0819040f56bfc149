/*
 * Carries an access token. It has no fixed serializer entry and is mapped by its class name.
 */
#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnLicenseRequest : Message
    {
        public const string RequestMessageType = "ReturnLicenseRequest";

        public string AccessToken { get; set; }
    }
}
