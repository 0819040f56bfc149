namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Reply to an UpdateLicenseRequest, carrying no fields beyond the base Response.
    /// </summary>
    internal class UpdateLicenseResponse : Response
    {
        public const string ResponseMessageType = "UpdateLicenseResponse";
    }
}
