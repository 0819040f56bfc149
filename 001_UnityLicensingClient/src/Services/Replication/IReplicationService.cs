using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// Brings the license files of this user's leases from the floating license server into the
    /// user's licenses folder.
    /// </summary>
    internal interface IReplicationService
    {
        bool TryInitialize(out string errorMessage);

        /// <summary>
        /// True when the license files were written, so the resolver needs a refresh.
        /// </summary>
        Task<bool> Replicate(CancellationToken ct = default);
    }
}
