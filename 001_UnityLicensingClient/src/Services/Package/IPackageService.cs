using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Gives access to the signed package access control list: the copy bundled with the client,
    /// the cached local copy and the remote one. A null list means it is unavailable.
    /// </summary>
    public interface IPackageService : IDisposable
    {
        bool TryInitialize(out string error);

        /// <summary>
        /// Downloads the remote list and caches it locally. Without force, a cached copy younger
        /// than the update interval is returned instead of downloading.
        /// </summary>
        Task<PackageAccessControlList> FindRemotePackageAccessControlList(CancellationToken ct, bool force);

        PackageAccessControlList GetBundledPackageAccessControlList();

        PackageAccessControlList GetLocalPackageAccessControlList();
    }
}
