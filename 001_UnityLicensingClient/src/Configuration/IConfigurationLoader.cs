using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Downloads the remote services configuration of one environment and caches it; the value is
    /// the cached JSON text.
    /// </summary>
    public interface IConfigurationLoader
    {
        Task<Result<string>> LoadRemoteConfigurationAsync(Uri serviceConfigUri, string currentEnvironment, CancellationToken cancellationToken);
    }
}
