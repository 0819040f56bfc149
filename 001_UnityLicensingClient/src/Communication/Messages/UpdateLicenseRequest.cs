/*
 * Carries an access token with organisation and project ids and the requested license types. Its
 * class name equals RequestMessageType.
 */
using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    public class UpdateLicenseRequest : Message
    {
        public const string RequestMessageType = "UpdateLicenseRequest";

        public string AccessToken { get; set; }
        public string OrgId { get; set; }
        public string ProjectId { get; set; }
        public IEnumerable<LicenseTypes> LicenseTypes { get; set; }
    }
}
