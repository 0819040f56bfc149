/*
 * Empty response whose class name matches ResponseMessageType, the name the serializer looks up.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class UpdateLicenseResponse : Response
    {
        public const string ResponseMessageType = "UpdateLicenseResponse";
    }
}
