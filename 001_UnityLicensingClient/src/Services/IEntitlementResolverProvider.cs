using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Holds the resolver built from the license files and rebuilds it when they change.
/// </summary>
public interface IEntitlementResolverProvider
{
    IResolver? Resolver { get; set; }

    Result UpdateResolver(IEnumerable<string>? licenseFiles = null, IResolver? resolver = null,
        UpdateResolverSource source = UpdateResolverSource.Unknown);

    IDisposable LockFileWatcher(UpdateResolverSource source = UpdateResolverSource.Unknown);

    Task WaitForFirstLoad();

    /// <summary>The resolver's groups, with their validation errors, then the filtered-out ones.</summary>
    IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsDetails();

    void AddLicenseFilter(Func<UnityLicense, Result> filter);

    event Action<IList<EntitlementGroupChangeDetails>>? OnResolverChanged;
}
