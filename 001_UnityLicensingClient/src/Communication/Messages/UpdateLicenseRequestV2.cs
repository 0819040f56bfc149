using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Asks to update the given license types (all when empty), optionally without waiting.
    /// </summary>
    public class UpdateLicenseRequestV2 : Message
    {
        public IEnumerable<LicenseTypes> LicenseTypes { get; set; }
        public bool IsAsync { get; set; }
    }
}
