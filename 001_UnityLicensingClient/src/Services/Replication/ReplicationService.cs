/*
 * Replicate posts the client context to the sync route through an HttpClient whose base address
 * and timeout TryInitialize sets. The answer is read as a list of lease licenses. Each usable
 * entry is written to the configured target folder, and then every .xml file in that folder is
 * passed to ExpiredLicenseFileCleaner. The configuration supplies the URL, timeout, toolset and
 * target path. The HttpClient is the only mutable state shared between the two methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Server.Shared;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// Performs entitlement replication from the floating license server: posts the client context
    /// to the sync route, writes each returned lease license as {leaseToken}.xml into the target
    /// folder and then removes license files that have fully expired. Failures are logged and
    /// reported as false, never thrown.
    /// </summary>
    internal class ReplicationService : IReplicationService
    {
        /// <summary>
        /// Replicate sends a relative URI. Without the base address set in TryInitialize, PostAsync
        /// throws InvalidOperationException, which is caught below and reported as false.
        /// </summary>
        readonly HttpClient m_HttpClient;
        readonly LicensingServiceConfiguration m_Configuration;
        readonly IContextProvider m_ContextProvider;
        readonly IFileSystem m_FileSystem;
        readonly ILicensePublicKeyCertificateStore m_PublicKeyCertificateStore;
        readonly ILogger<ReplicationService> m_Logger;

        /// <summary>
        /// Used both to name written files and as the cleaner's search pattern, so the two always
        /// match.
        /// </summary>
        const string k_LicenseFileExtension = ".xml";

        /// <summary>
        /// Logged for any OperationCanceledException. That covers both an HttpClient timeout
        /// (TaskCanceledException derives from it) and cancellation through the caller's token.
        /// </summary>
        internal const string ReplicationRequestTimedOut = "License replication request timed-out";

        public ReplicationService(HttpClient httpClient, LicensingServiceConfiguration configuration, IContextProvider contextProvider,
            IFileSystem fileSystem, ILicensePublicKeyCertificateStore publicKeyCertificateStore, ILogger<ReplicationService> logger)
        {
            // Only the HttpClient is null-checked. The other dependencies are stored as given.
            m_HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            m_Configuration = configuration;
            m_ContextProvider = contextProvider;
            m_FileSystem = fileSystem;
            m_PublicKeyCertificateStore = publicKeyCertificateStore;
            m_Logger = logger;
        }

        /// <summary>
        /// Must succeed before Replicate: the sync route is relative to the base address set here.
        /// </summary>
        public bool TryInitialize(out string errorMessage)
        {
            if (!m_Configuration.IsValid(out errorMessage))
            {
                return false;
            }

            // HttpClient rejects changes to BaseAddress or Timeout after it has sent a request, so
            // TryInitialize must run before the first Replicate.
            m_HttpClient.BaseAddress = m_Configuration.LicensingServiceBaseUrl;
            m_HttpClient.Timeout = m_Configuration.LicensingServiceTimeout;

            return true;
        }

        public async Task<bool> Replicate(CancellationToken ct = default)
        {
            try
            {
                using var requestContent = HttpExtensions.CreateJsonRequestContent(FloatingLicensingService.GetClientContext(m_Configuration, m_ContextProvider));

                var route = Routes.License.SyncV2;
                var toolset = m_Configuration.Toolset;
                if (!string.IsNullOrEmpty(toolset))
                {
                    // The toolset is percent-escaped. For example, "a b" is appended as "a%20b"
                    // after the parameter name and "=".
                    route = route + "?" + Routes.License.QueryParams.ToolSet + "=" + Uri.EscapeDataString(toolset);
                }

                using var response = await m_HttpClient.PostAsync(new Uri(route, UriKind.Relative), requestContent, ct);
                // On a failed status, no file is written and the cleanup step is skipped.
                if (!response.IsSuccessStatusCode)
                {
                    m_Logger.LogError("License replication failed - Server response status code: {ResponseStatusCode}", response.StatusCode);
                    return false;
                }

                // A JSON null body gives a null list. An empty array passes on with zero files
                // written, but the cleanup still runs.
                var leaseLicenses = await response.Content.ReadAsAsync<List<LeaseLicense>>(ct);
                if (leaseLicenses == null)
                {
                    m_Logger.LogError("License replication failed - the server response holds no license list");
                    return false;
                }

                var targetPath = m_Configuration.TargetPath;
                var writtenFiles = new List<string>();
                foreach (var leaseLicense in leaseLicenses)
                {
                    // A null entry, a blank lease token or empty content is skipped alone, and the
                    // remaining entries are still written.
                    if (string.IsNullOrWhiteSpace(leaseLicense?.LeaseToken) ||
                        string.IsNullOrEmpty(leaseLicense.License))
                    {
                        m_Logger.LogWarning("Ignoring a replicated license without a lease token or content");
                        continue;
                    }

                    // The file is named after the lease token, so a later entry with the same
                    // token overwrites the earlier file and is counted again in writtenFiles.
                    var licenseFilePath = Path.Combine(targetPath, leaseLicense.LeaseToken + k_LicenseFileExtension);
                    m_FileSystem.EnsureDirectoryPathToFile(licenseFilePath);
                    // The write replaces any existing file. An exception here leaves earlier files
                    // in place, skips the cleanup and makes the method return false.
                    await File.WriteAllTextAsync(licenseFilePath, leaseLicense.License, ct);
                    writtenFiles.Add(licenseFilePath);
                    m_Logger.LogInformation("Replicated license file: {LicenseFilePath}", licenseFilePath);
                }

                m_Logger.LogInformation("License replication finished, {Count} license file(s) written", writtenFiles.Count);

                // The folder may not exist if nothing was written, and Directory.GetFiles would
                // throw for a missing folder.
                if (m_FileSystem.DirectoryExists(targetPath))
                {
                    // The cleaner sees every .xml file in the folder, including the ones just
                    // written, not only this user's earlier files.
                    ExpiredLicenseFileCleaner.Clean(Directory.GetFiles(targetPath, "*" + k_LicenseFileExtension), m_PublicKeyCertificateStore);
                }

                // True even when the list was empty and nothing was written.
                return true;
            }
            catch (OperationCanceledException)
            {
                m_Logger.LogError(ReplicationRequestTimedOut);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to replicate licenses from the server");
            }

            return false;
        }

        /// <summary>
        /// One item of the sync response: the signed license document of one lease.
        /// </summary>
        internal class LeaseLicense
        {
            /// <summary>
            /// The JSON property names must match the sync response. A missing property leaves the
            /// value null, and the entry is then skipped.
            /// </summary>
            [JsonProperty("leaseToken")]
            public string LeaseToken { get; set; }

            [JsonProperty("license")]
            public string License { get; set; }
        }
    }
}
