/*
 * Runs the package access commands: listing the bundled and cached package entitlement lists, or
 * downloading the remote list. It passes a PackageService it owns an HttpClient, wired through
 * LoggingHttpHandler and HttpConsoleHandler, and a packages XML reader validated against the
 * store's public certificate. Showing the lists works without initialization and returns before
 * TryInitialize is called. Only the download needs a valid service configuration. Each list is
 * printed as one package id per line.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Diagnostics
{
    class PackageCommandExecutor : IDisposable
    {
        private readonly TextWriter m_Output;
        private readonly PackageServiceConfiguration m_PackageConfiguration;
        private readonly PackageService m_PackageService;

        public PackageCommandExecutor(
            TextWriter output,
            PackageServiceConfiguration configuration,
            ILicensePublicKeyCertificateStore publicKeyCertificateStore,
            HttpMessageHandler httpMessageHandler = default)
        {
            m_Output = output;
            m_PackageConfiguration = configuration;

            // The default root follows redirects and, unlike the licensing executor's, has no
            // HeaderHttpHandler.
            var rootHttpMessageHandler = httpMessageHandler ?? new HttpClientHandler { AllowAutoRedirect = true };
            var httpClient = new HttpClient(new LoggingHttpHandler<PackageServiceConfiguration>(new HttpConsoleHandler(output, rootHttpMessageHandler)));
            var xmlReader = new PackagesXmlReader(new PackagesXmlSchemaValidator(publicKeyCertificateStore.UnityPublicCertificate));
            m_PackageService = new PackageService(m_PackageConfiguration, httpClient, xmlReader);
        }

        public async Task Run(Options options)
        {
            // When show is requested the method always returns inside this block, so a download
            // requested in the same invocation does not run.
            if (options.PackagesShowACL)
            {
                var unityUserDirectory = Path.Combine(UnityPaths.UnityUserDirectory, "licenses/packages");
                var packageEntitlementsFile = Path.Combine(unityUserDirectory, "packageAccessControlList.xml");
                await m_Output.WriteLineAsync("Bundled package entitlements:").ConfigureAwait(false);
                var bundledPackageEntitlementsFile = m_PackageService.GetBundledPackageAccessControlList();
                // A null bundled list prints only the heading.
                if (bundledPackageEntitlementsFile != null)
                    await PrintPackageList(bundledPackageEntitlementsFile).ConfigureAwait(false);
                await m_Output.WriteLineAsync("Cached package entitlements:").ConfigureAwait(false);
                // A missing cached file ends the command after the bundled list, with a message
                // naming the expected path under the Unity user directory.
                if (!File.Exists(packageEntitlementsFile))
                {
                    await m_Output.WriteLineAsync($"Package entitlements file not found: {packageEntitlementsFile}").ConfigureAwait(false);
                    return;
                }

                var cachedPackageEntitlementsFile = m_PackageService.GetLocalPackageAccessControlList();
                if (cachedPackageEntitlementsFile != null)
                    await PrintPackageList(cachedPackageEntitlementsFile).ConfigureAwait(false);

                return;
            }

            // Initialization happens only here, so a bad configuration fails only the download.
            var result = m_PackageService.TryInitialize(out var errorMessage);
            if (!result)
            {
                await m_Output.WriteLineAsync(errorMessage);
                return;
            }

            if (options.PackagesDownloadACL)
            {
                var source = new System.Threading.CancellationTokenSource();
                var remotePackageACL = await m_PackageService.FindRemotePackageAccessControlList(source.Token, true).ConfigureAwait(false);
                // Null covers any download failure. The handler may already have printed the HTTP
                // error above this message.
                if (remotePackageACL != null)
                {
                    await PrintPackageList(remotePackageACL).ConfigureAwait(false);
                }
                else
                {
                    await m_Output.WriteLineAsync("An error occured while downloading package entitlement file").ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Prints only the Id of each licensed package, in list order.
        /// </summary>
        private async Task PrintPackageList(PackageAccessControlList packageAccessControlList)
        {
            foreach (var licensedPackage in packageAccessControlList.LicensedPackages)
            {
                await m_Output.WriteLineAsync(licensedPackage.Id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Disposing the executor disposes the package service.
        /// </summary>
        public void Dispose()
        {
            m_PackageService?.Dispose();
        }
    }
}
