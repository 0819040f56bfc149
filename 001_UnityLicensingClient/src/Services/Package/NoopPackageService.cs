/*
 * Package service with no list from any source. Initialization succeeds with a null error, and
 * every getter, the remote one included, gives null, which IPackageService defines as unavailable.
 */
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Package service that has no list at all.
    /// </summary>
    public class NoopPackageService : IPackageService
    {
        public bool TryInitialize(out string error)
        {
            error = null;
            return true;
        }

        /// <summary>
        /// Returns an already-completed task, so awaiting it never waits.
        /// </summary>
        public Task<PackageAccessControlList> FindRemotePackageAccessControlList(CancellationToken ct, bool force) =>
            Task.FromResult<PackageAccessControlList>(null);

        public PackageAccessControlList GetBundledPackageAccessControlList() => null;

        public PackageAccessControlList GetLocalPackageAccessControlList() => null;

        public void Dispose()
        {
        }
    }
}
