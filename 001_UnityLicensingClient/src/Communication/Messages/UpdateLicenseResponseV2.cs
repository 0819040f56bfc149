using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an UpdateLicenseRequestV2, with one result per license type.
    /// </summary>
    public class UpdateLicenseResponseV2 : Response, IMultiStatusResponse
    {
        public List<SubStatus> Results { get; set; }

        public IEnumerable<SubStatus> GetSubStatuses() => Results ?? new List<SubStatus>();
    }
}
