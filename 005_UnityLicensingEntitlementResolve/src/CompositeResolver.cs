/*
 * Combines any number of child resolvers into one resolver. It reports groups if any child has
 * some, and concatenates the children's groups (all, or only those valid in context) in list
 * order.
 */
namespace Unity.Licensing.EntitlementResolver
{
    public class CompositeResolver : IResolver
    {
        public IList<IResolver> ChildResolvers { get; } = new List<IResolver>();

        public bool HasEntitlementGroups()
            => ChildResolvers.Any(r => r.HasEntitlementGroups());

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
            => ChildResolvers.SelectMany(r => r.GetAllEntitlementGroups());

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
            => ChildResolvers.SelectMany(r => r.GetAllEntitlementGroupsValidInContext());
    }
}
