namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Reply to a ReturnLicenseRequest, carrying no fields beyond the base Response.
    /// </summary>
    internal class ReturnLicenseResponse : Response
    {
        public const string ResponseMessageType = "ReturnLicenseResponse";
    }
}
