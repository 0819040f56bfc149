/*
 * Records one entitlement check: the entitlement id fixed at construction, plus a settable group
 * id and the boolean result of the check.
 */
namespace Unity.Licensing.Client.Communication.Controllers
{
    class AuditItem
    {
        public AuditItem(string entitlementIdentifier)
        {
            EntitlementIdentifier = entitlementIdentifier;
        }

        public string EntitlementIdentifier { get; }

        public string EntitlementGroupIdentifier { get; set; }

        public bool Result { get; set; }
    }
}
