/*
 * HTTP client for the license server's floating lease and activation session endpoints.
 * TryInitialize must run first, because it sets the HttpClient base address that every relative
 * route here resolves against. The lease calls send a client context built from the shared
 * StatefulEntitlementResolver. TrySetupHttpClientAccessToken stores the access token in
 * HeaderHttpHandler's static TokenInfo before the session and entitlement calls. Failures are not
 * thrown to callers: each network method logs the exception and returns null, false, Stream.Null
 * or a failure message instead.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;
using log4net;

namespace Unity.Licensing.Client.Services.Licensing
{
    class LicensingService : ILicensingService, IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingService));
        /// <summary>
        /// Name of the token file read from the Hub user directory when no token is passed in.
        /// </summary>
        internal const string AccessTokenFileName = "accessToken.json";

        private readonly HttpClient m_HttpClient;
        private readonly LicensingServiceConfiguration m_Configuration;
        /// <summary>
        /// When false, Dispose leaves the HttpClient open for whoever else owns it.
        /// </summary>
        private readonly bool m_DisposeClient;

        /// <summary>
        /// Rejects null arguments up front. The client itself is not configured until TryInitialize
        /// runs.
        /// </summary>
        public LicensingService(LicensingServiceConfiguration configuration, HttpClient httpClient, bool disposeClient = true)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            m_Configuration = configuration;
            m_HttpClient    = httpClient;
            m_DisposeClient = disposeClient;
        }

        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;
            // With an invalid configuration the base address stays unset, so later relative
            // requests fail.
            if (!m_Configuration.IsValid(out _))
            {
                errorMessage = "Invalid configuration for licensing. Make sure the licensingServiceBaseUrl configuration is a valid URL";
                return false;
            }

            m_HttpClient.BaseAddress = m_Configuration.LicensingServiceBaseUrl;
            return true;
        }

        /// <summary>
        /// Posts the client context to the floating route. Returns the deserialized lease on a
        /// success status, and null on any other status or on an exception.
        /// </summary>
        public async Task<LicenseLease> AcquireFloatingLease()
        {
            // Create the client context for floating lease
            var clientContextContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());

            try
            {
                var route = new Uri("/v1/license/floating", UriKind.Relative);
                var toolset = m_Configuration.Toolset;
                // When a toolset is configured it is appended as a query string: with toolset abc
                // the route becomes /v1/license/floating?toolset=abc.
                if (!string.IsNullOrEmpty(toolset)) route = new Uri(route + "?toolset=" + toolset, UriKind.Relative);

                var response = await m_HttpClient.PostAsync(route, clientContextContent);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsAsync<LicenseLease>();
                }
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to acquire lease", ex);
            }

            return null;
        }

        public async Task<LicenseLease> RenewFloatingLease(string leaseToken)
        {
            // Create the client context for floating lease
            var clientContextContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());

            try
            {
                var response = await m_HttpClient.PutAsync(GetFloatingLeaseRoute(leaseToken), clientContextContent);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsAsync<LicenseLease>();
                }

                // Comply with Lease Service conventions:
                // - 410 Gone: the lease was not found as opposed to 404 not Not Found which indicates an invalid route.
                if (response.StatusCode == HttpStatusCode.Gone)
                {
                    // Returns a NotFound lease that carries the same token and DateTime.MinValue
                    // as its expiry. This lets callers tell a lost lease apart from a failed call,
                    // which yields null.
                    return new LicenseLease(LicenseLeaseState.NotFound, leaseToken, DateTime.MinValue);
                }
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to renew lease", ex);
            }

            return null;
        }

        public async Task<bool> ReleaseFloatingLease(string leaseToken)
        {
            var clientContextContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());
            // An explicit request message is used because the DELETE must carry the client context
            // as its body. The method returns true only on a success status.
            var request = new HttpRequestMessage(HttpMethod.Delete, GetFloatingLeaseRoute(leaseToken))
            {
                Content = clientContextContent
            };

            try
            {
                var result = await m_HttpClient.SendAsync(request);
                return result.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to release lease", ex);
            }

            return false;
        }

        private ClientContext GetClientContext()
        {
            // Context is read from the shared resolver singleton, so it must have been assigned
            // before any lease call. The machine key switch below is written into the shared
            // configuration, so it persists for every later call on this service.
            var context = StatefulEntitlementResolver.Instance.Context;

            // Check if we have a Legacy.MachineBinding5 definition and if it has a value. The scenario we're trying to handle is when inside a
            // docker container without the hash identifier enabled.
            if (context.TryGetValue("Legacy.MachineBinding5", out string machineBinding) && string.IsNullOrEmpty(machineBinding))
                m_Configuration.ClientContextConfiguration.MachineIdentifierKey = "Legacy.MachineBinding1";

            return new ClientContext(
                m_Configuration.ClientContextConfiguration.UserIdentifierKey,
                m_Configuration.ClientContextConfiguration.MachineIdentifierKey,
                context.Dump());
        }

        /// <summary>
        /// Fills the {leaseToken} placeholder in the route with the given token.
        /// </summary>
        private static string GetFloatingLeaseRoute(string leaseToken)
        {
            return Routes.ResolveRoute("/v1/license/floating/{leaseToken}", "leaseToken", leaseToken);
        }

        public void Dispose()
        {
            if (m_DisposeClient)
            {
                m_HttpClient.Dispose();
            }
        }

        /// <summary>
        /// Posts the session guid and organization id and returns the raw response body as a
        /// stream. The caller reads and disposes it. On failure it gets Stream.Null, which reads as
        /// empty.
        /// </summary>
        public async Task<Stream> ActivateLicenseSession(string orgId, string sessionId)
        {
            var content = HttpExtensions.CreateJsonRequestContent(new Dictionary<string, string>
            {
                ["guid"] = sessionId,
                ["orgId"] = orgId
            });
            try
            {
                var response =
                    await m_HttpClient.PostAsync("/v1/activation/session", content)
                                      .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to acquire lease", ex);
            }

            return Stream.Null;
        }

        /// <summary>
        /// Deletes the session by appending its id to the route and reports the outcome as a
        /// message. A non-success status and an exception produce the same failure text.
        /// </summary>
        public async Task<string> DestroyLicenseSession(string sessionId)
        {
            var failureMessage = "Failed to destroy session " + sessionId;
            try
            {
                var response = await m_HttpClient.DeleteAsync("/v1/activation/session/" + sessionId).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? "Session " + sessionId + " successfully destroyed" : failureMessage;
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to acquire lease", ex);
            }
            return failureMessage;
        }

        /// <summary>
        /// Returns the entitlement list body unparsed, or Stream.Null on failure.
        /// </summary>
        public async Task<Stream> GetEntitlements()
        {
            try
            {
                var response = await m_HttpClient.GetAsync("/v1/activation/entitlements/license");
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStreamAsync();
                }
            }
            catch (Exception ex)
            {
                k_Log.Error("Exception caught while trying to getting entitlements list from remote", ex);
            }

            return Stream.Null;
        }

        public bool TrySetupHttpClientAccessToken(string accessToken = null)
        {
            if (accessToken != null)
            {
                // An explicit token is trimmed of trailing whitespace, such as a trailing newline.
                HeaderHttpHandler.TokenInfo = (accessToken.TrimEnd(), DateTime.UnixEpoch);
            }
            else
            {
                // Without a token, falls back to the file in the Hub user directory. A missing
                // file returns false without logging anything.
                var accessTokenFileName = Path.Combine(UnityPaths.HubUserDirectory, AccessTokenFileName);
                if (!File.Exists(accessTokenFileName))
                {
                    return false;
                }

                try
                {
                    using var sr = new StreamReader(accessTokenFileName);
                    var text = sr.ReadLine();
                    // Only the first line is read, and its first and last characters are dropped:
                    // a line of abc wrapped in double quotes becomes abc. An empty file gives a
                    // null line, and a one-character line gives a negative length. Both throw and
                    // land in the general catch below, which returns false.
                    accessToken = text.Substring(1, text.Length - 2);
                    HeaderHttpHandler.TokenInfo = (accessToken, DateTime.UnixEpoch);
                }
                catch (IOException ex)
                {
                    k_Log.Error($"I/O Exception caught while trying to read access token file: {accessTokenFileName}", ex);
                    return false;
                }
                catch (Exception ex)
                {
                    k_Log.Error($"Exception caught while trying to read access token file: {accessTokenFileName}", ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a fresh random GUID on every call. The executor prints it so the session can
        /// later be destroyed by id.
        /// </summary>
        public Guid GenerateSessionId()
        {
            return Guid.NewGuid();
        }
    }
}
