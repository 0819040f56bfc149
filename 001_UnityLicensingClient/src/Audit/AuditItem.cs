/*
 * Records the audit outcome for one entitlement: an identifier fixed at construction, plus a
 * settable group identifier, a result flag and a licensed-package flag.
 */
namespace Unity.Licensing.Client.Audit
{
    public class AuditItem
    {
        public AuditItem(string entitlementIdentifier)
        {
            EntitlementIdentifier = entitlementIdentifier;
        }

        public string EntitlementIdentifier { get; }
        public string EntitlementGroupIdentifier { get; set; }
        public bool Result { get; set; }
        public bool IsLicensedPackage { get; set; }
    }
}
