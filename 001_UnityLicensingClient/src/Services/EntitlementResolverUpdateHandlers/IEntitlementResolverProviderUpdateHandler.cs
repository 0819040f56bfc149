using Unity.Licensing.Client.Extensions;

namespace Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;

/// <summary>
/// Reacts to the changes of the entitlement groups after a resolver update.
/// </summary>
public interface IEntitlementResolverProviderUpdateHandler
{
    Task Handle(IEntitlementResolverProvider provider, IList<EntitlementGroupChangeDetails> changes);
}
