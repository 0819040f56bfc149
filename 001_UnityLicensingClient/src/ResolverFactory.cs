using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Factory for creating resolver
    /// </summary>
    public class ResolverFactory : IResolverFactory
    {
        /// <summary>
        /// Get resolver
        /// </summary>
        /// <param name="licenseFiles">License files</param>
        /// <returns>Entitlement resolver</returns>
        public IResolver GetResolver(IEnumerable<string> licenseFiles = null)
        {
            // The default file paths should be fetched through the path provider
            // but in this case it's super annoying because of async/await and since
            // GetResolver isn't used outside this program it's okay to ignore it
            if (licenseFiles == null || !licenseFiles.Any())
            {
                licenseFiles = PathProviderUtility.DefaultLicenseFilePaths;
            }

            var mapperResult = LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, ServiceLocator.GetService<ILicensePublicKeyCertificateStore>(), false);
            return ResolverBuilder.BuildResolverFromMappingResult(mapperResult, new List<Func<UnityLicense, Result>> { EntitlementResolverProvider.DefaultFilter }, out var _);
        }
    }
}
