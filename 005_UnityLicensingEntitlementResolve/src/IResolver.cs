namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Source of entitlement groups.
    /// </summary>
    public interface IResolver
    {
        bool HasEntitlementGroups();

        /// <summary>Every entitlement group, without checking its validity.</summary>
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroups();

        /// <summary>The entitlement groups whose required context matches this machine.</summary>
        IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext();
    }
}
