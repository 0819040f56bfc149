/*
 * Empty response. The serializer finds it through its class name, which equals
 * ResponseMessageType.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnLicenseResponse : Response
    {
        public const string ResponseMessageType = "ReturnLicenseResponse";
    }
}
