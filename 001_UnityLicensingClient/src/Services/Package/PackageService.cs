/*
 * Fetches the package access control list. It prefers a local file written within the last update
 * interval and otherwise downloads the list from the configured base URL. A download is parsed by
 * the XML reader before it is written to the local path, so the cache only holds content the
 * reader accepted. The bundled copy comes from an embedded resource, and all three sources return
 * null on failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Downloads the signed package access control list, checks it with the packages XML reader
    /// and caches it under the user's licenses folder. Every failure is logged and returns null.
    /// </summary>
    public class PackageService : IPackageService
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(PackageService));

        internal const string PackageAccessControlListFileName = "packageAccessControlList.xml";
        /// <summary>
        /// GetBundledPackageAccessControlList looks up exactly this name:
        /// Unity.Licensing.Client.packageAccessControlList.xml.
        /// </summary>
        internal const string BundledPackageAccessControlListResourceName = "Unity.Licensing.Client." + PackageAccessControlListFileName;

        private readonly PackageServiceConfiguration m_Configuration;
        private readonly HttpClient m_HttpClient;
        private readonly IPackagesXmlReader m_XmlReader;

        public PackageService(PackageServiceConfiguration configuration, HttpClient httpClient, IPackagesXmlReader xmlReader)
        {
            m_Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            m_XmlReader = xmlReader ?? throw new ArgumentNullException(nameof(xmlReader));
        }

        /// <summary>
        /// Resolved on every access, as
        /// UnityUserDirectory/licenses/packages/packageAccessControlList.xml.
        /// </summary>
        internal static string LocalPackageAccessControlListPath =>
            Path.Combine(UnityPaths.UnityUserDirectory, "licenses", "packages", PackageAccessControlListFileName);

        public bool TryInitialize(out string error)
        {
            if (!m_Configuration.IsValid(out error))
            {
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// The request URL is built from the configuration on every call, so an instance that was
        /// never initialized still downloads when the configuration is valid.
        /// </summary>
        public async Task<PackageAccessControlList> FindRemotePackageAccessControlList(CancellationToken ct, bool force)
        {
            var localPath = LocalPackageAccessControlListPath;
            // force skips the freshness check entirely. A fresh file that fails to read falls
            // through to a download instead of returning null.
            if (!force && IsLocalCopyFresh(localPath))
            {
                var localAccessControlList = GetLocalPackageAccessControlList();
                if (localAccessControlList != null)
                {
                    k_Log.Info("Local package access control list is up to date: " + localPath);
                    return localAccessControlList;
                }
            }

            if (!m_Configuration.IsValid(out var error))
            {
                k_Log.Error("Package access control list cannot be downloaded: " + error);
                return null;
            }

            // Trailing slashes are trimmed, so a base ending in /acl/ and one ending in /acl both
            // give /acl/packageAccessControlList.xml.
            var remoteUri = new Uri($"{m_Configuration.PackageAccessControlListBaseUrl.AbsoluteUri.TrimEnd('/')}/{PackageAccessControlListFileName}");

            try
            {
                using var response = await m_HttpClient.GetAsync(remoteUri, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    k_Log.Error($"Failed to download package access control list from {remoteUri}: {(int)response.StatusCode} {response.ReasonPhrase}");
                    return null;
                }

                // The body is read whole so that the same bytes can be parsed and then written to
                // disk unchanged.
                var content = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

                // Only a list that passes the reader's signature check is cached.
                PackageAccessControlList accessControlList;
                using (var stream = new MemoryStream(content, false))
                {
                    accessControlList = m_XmlReader.Read<PackageAccessControlList>(stream);
                }

                if (accessControlList == null)
                {
                    k_Log.Error("Downloaded package access control list is not valid: " + remoteUri);
                    return null;
                }

                // Creates the licenses/packages folder when it is missing; an existing folder is
                // not an error.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                // A write failure is caught below, so a valid list that could not be cached is
                // discarded and null is returned.
                await File.WriteAllBytesAsync(localPath, content, ct).ConfigureAwait(false);
                k_Log.Info("Package access control list is updated: " + localPath);

                return accessControlList;
            }
            catch (Exception e)
            {
                // Catches network errors, cancellation through ct, reader exceptions and file
                // errors alike; none of them reaches the caller.
                k_Log.Error("Exception caught while trying to download package access control list from " + remoteUri, e);
            }

            return null;
        }

        bool IsLocalCopyFresh(string localPath)
        {
            // Example: with a 24-hour interval, a file written 23 hours ago is fresh and one
            // written 25 hours ago is not. The comparison is strict, so a file exactly 24 hours
            // old is stale.
            return File.Exists(localPath) &&
                   File.GetLastWriteTimeUtc(localPath) + m_Configuration.PackageEntitlementsUpdateInterval > DateTime.UtcNow;
        }

        public PackageAccessControlList GetBundledPackageAccessControlList()
        {
            try
            {
                using var stream = typeof(PackageService).Assembly.GetManifestResourceStream(BundledPackageAccessControlListResourceName);
                // GetManifestResourceStream returns null when no resource has this name, which
                // counts as having no bundled list rather than as an error.
                if (stream == null)
                {
                    k_Log.Info("No bundled package access control list");
                    return null;
                }

                return m_XmlReader.Read<PackageAccessControlList>(stream);
            }
            catch (Exception e)
            {
                k_Log.Error("Exception caught while reading the bundled package access control list", e);
            }

            return null;
        }

        public PackageAccessControlList GetLocalPackageAccessControlList()
        {
            var localPath = LocalPackageAccessControlListPath;
            try
            {
                // A missing file returns null without logging, unlike a read or parse failure.
                if (!File.Exists(localPath))
                {
                    return null;
                }

                using var stream = File.OpenRead(localPath);
                // No freshness check is made here, so a stale cached file is still returned.
                return m_XmlReader.Read<PackageAccessControlList>(stream);
            }
            catch (Exception e)
            {
                k_Log.Error("Exception caught while reading the local package access control list: " + localPath, e);
            }

            return null;
        }

        public void Dispose()
        {
            // The injected HttpClient is disposed here, so it must not be used anywhere else after
            // this service is disposed.
            m_HttpClient.Dispose();
        }
    }
}
