/*
 * Fans each entitlement-resolver update out to every registered
 * IEntitlementResolverProviderUpdateHandler, passing the same provider and change list to each.
 */
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Extensions;

namespace Unity.Licensing.Client.Services.EntitlementResolverUpdateHandlers;

public class EntitlementResolverUpdateDispatcher
{
    private readonly IServiceProvider m_ServiceProvider;

    public EntitlementResolverUpdateDispatcher(IServiceProvider serviceProvider)
    {
        m_ServiceProvider = serviceProvider;
    }

    public void OnUpdate(IEntitlementResolverProvider provider, IList<EntitlementGroupChangeDetails> changes)
    {
        // Handlers are resolved on every call rather than cached, and are invoked one after
        // another in the order the container yields them. With none registered the loop does
        // nothing.
        var handlers = m_ServiceProvider.GetServices<IEntitlementResolverProviderUpdateHandler>();
        foreach (var handler in handlers)
        {
            handler.Handle(provider, changes);
        }
    }
}
