/*
 * Wraps an HttpClient that targets the floating license server and turns each REST call into a
 * Result value instead of throwing. TryInitialize must run first, because it validates the
 * configuration and sets the base address that every relative route here depends on. Lease calls
 * send a JSON ClientContext built from the context provider and log the returned lease; some also
 * warn when the server's Date header shows clock skew. Cancellation and timeouts map to fixed
 * timed-out messages, while other exceptions are logged and collapse to generic failures. Releases
 * also delete the lease's local license file, but only after the server confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing
{
    /// <summary>
    /// Holds no per-lease state: every lease token is passed in by the caller. The only mutable
    /// shared state is the HttpClient's base address and the static token held by
    /// HeaderHttpHandler.
    /// </summary>
    class FloatingLicensingService : IFloatingLicensingService
    {
        readonly ILogger<FloatingLicensingService> m_Logger;
        /// <summary>
        /// Shared by every request method. All routes below are relative, so they resolve against
        /// the BaseAddress that TryInitialize assigns.
        /// </summary>
        readonly HttpClient m_HttpClient;
        readonly LicensingServiceConfiguration m_Configuration;
        readonly IContextProvider m_ContextProvider;
        readonly IFileSystem m_FileSystem;
        /// <summary>
        /// Name of the file read from the Hub user directory when SetupHttpClientAccessToken is
        /// called without an explicit token.
        /// </summary>
        internal const string AccessTokenFileName = "accessToken.json";

        internal const string BorrowNotSupported = "License borrow is not supported.";
        internal const string BorrowNotAllowed = "License borrow is not allowed.";
        internal const string BorrowSupportCheckFailed = "Failed to check for license borrow support";
        internal const string ServerNotHealthy = "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator.";
        /// <summary>
        /// Response header read by ExtractMaxBorrowDurationFromHeaders; its value is parsed as JSON
        /// into BorrowInformation.
        /// </summary>
        internal const string BorrowMaxDurationHeaderName = "Unity-BorrowInformation";
        /// <summary>
        /// Returned when the borrow header is absent altogether, so a server that sends no borrow
        /// information still allows up to 30 days.
        /// </summary>
        const int k_DefaultMaxBorrowDurationDays = 30;
        /// <summary>
        /// Zero days means borrowing is unavailable; every failed borrow-support check carries this
        /// value alongside its message.
        /// </summary>
        const int k_BorrowUnavailableDurationDays = 0;

        // Timeout messages that might be returned in failure results
        internal const string AcquireRequestTimedOut = "License acquire request timed-out";
        internal const string BorrowRequestTimedOut = "License borrow request timed-out";
        internal const string BorrowSupportRequestTimedOut = "Timed-out while trying to check for license borrow support";
        internal const string RenewRequestTimedOut = "License renew request timed-out";
        internal const string ReleaseRequestTimedOut = "License release request timed-out";
        internal const string ReleaseBorrowRequestTimedOut = "Timed-out while attempting to return a Borrow lease";
        internal const string ActivateSessionRequestTimedOut = "Timed-out while attempting to activate a licensing session";
        internal const string DestroySessionRequestTimedOut = "Timed-out while attempting to destroy a licensing session";
        internal const string GetEntitlementsRequestTimedOut = "Timed-out while trying to getting entitlements list from remote";

        /// <summary>
        /// Only httpClient is null-checked here. The other dependencies are stored as given and
        /// fail later, at first use, if null.
        /// </summary>
        public FloatingLicensingService(ILogger<FloatingLicensingService> logger, LicensingServiceConfiguration configuration, HttpClient httpClient, IContextProvider contextProvider,
            IFileSystem fileSystem)
        {
            m_Logger = logger;
            m_Configuration = configuration;
            m_HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            m_ContextProvider = contextProvider;
            m_FileSystem = fileSystem;
        }

        /// <summary>
        /// Must succeed before any request is sent. An HttpClient only lets BaseAddress change
        /// before its first request, and every route in this class is relative.
        /// </summary>
        public bool TryInitialize(out string errorMessage)
        {
            errorMessage = null;
            
            // IsValid overwrites errorMessage, so on failure the caller receives the
            // configuration's own message rather than null.
            if (!m_Configuration.IsValid(out errorMessage))
            {
                return false;
            }
        
            m_HttpClient.BaseAddress = m_Configuration.LicensingServiceBaseUrl;

            return true;
        }

        public async Task<Result<LicenseLease>> AcquireFloatingLease(CancellationToken ct = default)
        {
            // The JSON body is built before the try block. An exception from GetClientContext or
            // serialization therefore reaches the caller instead of becoming a failed Result.
            using var requestContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());

            try
            {
                var route = "/v1/license/floating";
                var toolset = m_Configuration.Toolset;
                // With no toolset configured, the bare route is used. Otherwise it is appended as
                // a query string exactly as configured.
                if (!string.IsNullOrEmpty(toolset))
                {
                    route = route + "?toolset=" + toolset;
                }

                using var response = await m_HttpClient.PostAsync(new Uri(route, UriKind.Relative), requestContent, ct);

                if (response.IsSuccessStatusCode)
                {
                    var lease = await response.Content.ReadAsAsync<LicenseLease>(ct);

                    // A success status whose body deserializes to null is not treated as success;
                    // control falls through to the generic failure below.
                    if (lease != null)
                    {
                        m_Logger.LogInformation(
                            "AcquireFloatingLease state: \"{State}\" with token: \"{LeaseToken}\" expires at: \"{ExpirationTime:O}\" (in local time: \"{ExpirationTimeLocal:O}\")",
                            lease?.State,
                            lease?.LeaseToken,
                            lease.ExpirationTime,
                            lease?.ExpirationTime.ToLocalTime());

                        // Only acquire and borrow check the server clock; renew does not.
                        LogIfServerTimeIsOutOfSync(response.Headers.Date);
                        return Result.Ok(lease);
                    }
                }
            }
            catch(OperationCanceledException)
            {
                return Result.Fail<LicenseLease>(AcquireRequestTimedOut);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to acquire floating lease");
            }

            return Result.Fail<LicenseLease>("Failed to acquire floating lease");
        }

        /// <summary>
        /// Compares the server's Date header with the local clock and only logs; it never changes
        /// the lease result. A missing header skips the check.
        /// </summary>
        void LogIfServerTimeIsOutOfSync(DateTimeOffset? serverDateTimeOffset)
        {
            if (!serverDateTimeOffset.HasValue)
            {
                return;
            }

            var clientTimeOffset = DateTimeOffset.Now;
            var delta = serverDateTimeOffset - clientTimeOffset;
            
            // Duration makes the gap absolute, so a server that is ahead and one that is behind
            // are treated alike. For example, server 10:05 against client 10:00, or the reverse,
            // both give five minutes, which is then compared with
            // Constants.ServerTimeOutOfSyncLimit.
            if (delta.Value.Duration() > Constants.ServerTimeOutOfSyncLimit)
            {
                m_Logger.LogWarning(
                    "Server and client clocks are out of sync. Sync to avoid issues with floating licenses. Server time: {ServerDateTimeOffset}, Client time: {ClientTimeOffset}",
                    serverDateTimeOffset.Value.ToUniversalTime(),
                    clientTimeOffset.ToUniversalTime());
            }
        }

        /// <summary>
        /// Sends a HEAD request, so only the status code and headers matter. On success the payload
        /// is the day limit; every failure carries zero days with a message.
        /// </summary>
        public async Task<Result<int>> CheckBorrowSupportAndMaxDuration(CancellationToken ct = default)
        {
            try
            {
                var toolset = m_Configuration.Toolset;
                // The toolset is interpolated even when empty or null, which yields an empty
                // toolset query value.
                var uri = new Uri($"/v1/license/borrow?toolset={toolset}", UriKind.Relative);
                
                using var request = new HttpRequestMessage(HttpMethod.Head, uri);
                using var response = await m_HttpClient.SendAsync(request, ct);
                // Parsed before the status check, but the parsed value is returned only on
                // success; every failure path below substitutes zero days.
                var maxBorrowDurationDays = ExtractMaxBorrowDurationFromHeaders(response.Headers);
                
                if (response.IsSuccessStatusCode)
                {
                    m_Logger.LogDebug("License borrow is supported");
                    return Result.Ok(maxBorrowDurationDays);
                }

                // 404, 403 and 412 each map to a distinct fixed message so callers can tell
                // unsupported, forbidden and unhealthy apart. Any other non-success status falls
                // through to the generic failure.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    m_Logger.LogDebug(BorrowNotSupported);
                    return Result.Fail<int>(BorrowNotSupported, k_BorrowUnavailableDurationDays);
                }
                
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    m_Logger.LogDebug(BorrowNotAllowed);
                    return Result.Fail<int>(BorrowNotAllowed, k_BorrowUnavailableDurationDays);
                }

                if (response.StatusCode == HttpStatusCode.PreconditionFailed)
                {
                    m_Logger.LogDebug(ServerNotHealthy);
                    return Result.Fail<int>(ServerNotHealthy, k_BorrowUnavailableDurationDays);
                }
                
                m_Logger.LogDebug("Failed to check for license borrow support - Server response status code: {ResponseStatusCode}", response.StatusCode);
            }
            catch (OperationCanceledException)
            {
                return Result.Fail<int>(BorrowSupportRequestTimedOut, k_BorrowUnavailableDurationDays);
            }
            catch (Exception ex)
            {
                // Unlike the lease methods, this logs at Debug level, and the exception is passed
                // both as the exception argument and as a message argument.
                m_Logger.LogDebug(ex, "Exception caught while trying to check for license borrow support, {Exception}", ex);
            }
            
            return Result.Fail<int>(BorrowSupportCheckFailed, k_BorrowUnavailableDurationDays);
        }

        /// <summary>
        /// Returns a ResultWithCode so callers get the HTTP status as well. It is 408 on timeout,
        /// the server's status on a rejected request, and 500 when no response was received.
        /// </summary>
        public async Task<ResultWithCode<LicenseLease>> AcquireBorrowLease(int days, CancellationToken ct = default)
        {
            using var requestContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());
            
            string failureMessage = null;
            // Declared outside the try so the final fallback can still report the server's status
            // code after an exception while reading the error body.
            HttpResponseMessage response = null;
            
            try
            {
                var uri = new Uri($"/v1/license/borrow?days={days}&toolset={m_Configuration.Toolset}", UriKind.Relative);
                response = await m_HttpClient.PostAsync(uri, requestContent, ct);
                
                if (response.IsSuccessStatusCode)
                {
                    var lease = await response.Content.ReadAsAsync<LicenseLease>(ct);

                    m_Logger.LogInformation(
                        "AcquireBorrowLease state: \"{State}\" with token: \"{LeaseToken}\" expires at: \"{ExpirationTime:O}\" (in local time: \"{ExpirationTimeLocal:O}\")",
                        lease.State,
                        lease.LeaseToken,
                        lease.ExpirationTime,
                        lease.ExpirationTime.ToLocalTime());

                    LogIfServerTimeIsOutOfSync(response.Headers.Date);
                    return Result.Ok(lease, (int)response.StatusCode);
                }

                // A rejected borrow is expected to carry a ProblemDetails body. For example, title
                // "Conflict" and detail "no seats" become "Conflict - no seats", returned with the
                // response's status code.
                var error = await response.Content.ReadAsAsync<ProblemDetails>(ct);
                // If the body cannot be read as ProblemDetails, the catch below leaves
                // failureMessage null, and the fallback text is used with the response's real
                // status code.
                failureMessage = $"{error.Title} - {error.Detail}";
            }
            catch(OperationCanceledException)
            {
                return Result.Fail<LicenseLease>(
                    (int)HttpStatusCode.RequestTimeout, BorrowRequestTimedOut);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to acquire borrow lease");
            }
            
            // Example: a 403 whose body fails to parse yields code 403 with "Could not acquire
            // borrow lease."; an exception thrown before any response yields code 500.
            return Result.Fail<LicenseLease>(
                (int?)response?.StatusCode ?? (int)HttpStatusCode.InternalServerError, failureMessage ?? "Could not acquire borrow lease.");
        }

        /// <summary>
        /// Renews by PUT to the lease's own route. The returned lease can carry a new expiration
        /// time, so callers should replace their stored copy with it.
        /// </summary>
        public async Task<Result<LicenseLease>> RenewFloatingLease(string leaseToken, CancellationToken ct = default)
        {
            using var requestContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());

            try
            {
                using (var response = await m_HttpClient.PutAsync(GetFloatingLeaseRoute(leaseToken), requestContent, ct))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var renewedLease = await response.Content.ReadAsAsync<LicenseLease>(ct);

                        m_Logger.LogInformation(
                            "RenewFloatingLease state: \"{State}\" with token: \"{LeaseToken}\" expires at: \"{ExpirationTime:O}\" (in local time: \"{ExpirationTimeLocal:O}\")",
                            renewedLease.State,
                            renewedLease.LeaseToken,
                            renewedLease.ExpirationTime,
                            renewedLease.ExpirationTime.ToLocalTime());

                        return Result.Ok(renewedLease);
                    }

                    // 410 Gone is reported as success, not failure: the caller gets a NotActivated
                    // lease with the same token and DateTime.MinValue expiry, so it can tell the
                    // lease has ended from a transport error.
                    if (response.StatusCode == HttpStatusCode.Gone)
                    {
                        return Result.Ok(new LicenseLease(LicenseLeaseState.NotActivated, leaseToken, DateTime.MinValue));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return Result.Fail<LicenseLease>((int)HttpStatusCode.RequestTimeout, RenewRequestTimedOut);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to renew floating lease");
            }

            // Other non-success statuses reach this message without a status code, unlike the 408
            // returned on timeout.
            return Result.Fail<LicenseLease>("Failed to renew floating lease");
        }

        /// <summary>
        /// Sends DELETE with the client context as its body. HttpClient.DeleteAsync takes no
        /// content, so the request is built by hand and disposed in the finally block, which also
        /// disposes its content.
        /// </summary>
        public async Task<Result> ReleaseFloatingLease(string leaseToken, CancellationToken ct = default)
        {
            var requestContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());
            var request = new HttpRequestMessage(HttpMethod.Delete, GetFloatingLeaseRoute(leaseToken)) { Content = requestContent };

            try
            {
                // The path is computed before the network call, so a token that cannot be turned
                // into a path fails before anything is sent.
                var licenseFilePath = LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken);

                try
                {
                    using var response = await m_HttpClient.SendAsync(request, ct);
                    if (!response.IsSuccessStatusCode)
                    {
                        return Result.Fail("Failed to release floating lease");
                    }
                }
                catch (OperationCanceledException)
                {
                    // The timeout failure uses the generic LicenseLease result factory with code
                    // 408, while the other failures here carry no code.
                    return Result.Fail<LicenseLease>((int)HttpStatusCode.RequestTimeout, ReleaseRequestTimedOut);
                }
                catch (Exception ex)
                {
                    m_Logger.LogError(ex, "Exception caught while trying to release floating lease");
                    return Result.Fail("Failed to release floating lease. See logs for details");
                }

                try
                {
                    // Runs only after the server confirmed the release. A failed delete is only a
                    // warning: the lease is already gone server-side, so the method still reports
                    // success.
                    m_FileSystem.DeleteFile(licenseFilePath);
                }
                catch (Exception e)
                {
                    m_Logger.LogWarning(e, "Failed to remove license file: {LicenseFilePath}", licenseFilePath);
                }

                return Result.Ok();
            }
            finally
            {
                request?.Dispose();
            }
        }
        
        /// <summary>
        /// Returns a borrow lease early through the borrow route. It shares the local file path
        /// scheme with floating leases but treats a failed file delete more strictly than
        /// ReleaseFloatingLease.
        /// </summary>
        public async Task<Result> ReleaseBorrowLease(string leaseToken, CancellationToken ct = default)
        {
            var requestContent = HttpExtensions.CreateJsonRequestContent(GetClientContext());
            var request = new HttpRequestMessage(HttpMethod.Delete, GetBorrowLeaseRoute(leaseToken)) { Content = requestContent };

            try
            {
                var licenseFilePath = LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken);

                try
                {
                    var response = await m_HttpClient.SendAsync(request, ct);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A rejected return is expected to carry ProblemDetails. If reading it
                        // throws, the generic catch below returns the "see logs" failure instead.
                        var problemDetails = await response.Content.ReadAsAsync<ProblemDetails>(ct);
                        return Result.Fail("Failed to return borrow lease: " + problemDetails.Detail);
                    }
                }
                catch (OperationCanceledException)
                {
                    return Result.Fail<LicenseLease>((int)HttpStatusCode.RequestTimeout, ReleaseBorrowRequestTimedOut);
                }
                catch (Exception ex)
                {
                    m_Logger.LogError("Failed to return borrow lease : {Message}", ex.Message);
                    return Result.Fail("Failed to return borrow lease. See logs for details");
                }

                try
                {
                    // Unlike the floating release, failing to delete the local file makes the
                    // whole call fail, even though the server already accepted the return.
                    m_FileSystem.DeleteFile(licenseFilePath);
                }
                catch (Exception e)
                {
                    m_Logger.LogError("Failed to remove license file: {LicenseFilePath}", licenseFilePath);
                    m_Logger.LogError("Exception: {Message}", e.Message);
                    return Result.Fail("Fail to return borrow lease. See logs for details");
                }

                return Result.Ok("Borrow returned");
            }
            finally
            {
                request?.Dispose();
            }
        }

        /// <summary>
        /// Builds the JSON body sent with every lease request: the configured user and machine
        /// identifier keys plus the provider's floating-license context.
        /// </summary>
        ClientContext GetClientContext() => GetClientContext(m_Configuration, m_ContextProvider);

        /// <summary>
        /// Shared with the replication service, which sends the same body to the sync route.
        /// </summary>
        internal static ClientContext GetClientContext(LicensingServiceConfiguration configuration, IContextProvider contextProvider)
        {
            // We need to check first that the machineID is not empty.
            // contextProvider.TryGetValue can return true even if the machineId is empty
            if (contextProvider.TryGetValue("Legacy.MachineBinding5", out var machineId))
            {
                // A null or empty value triggers the switch. The new key is written into the shared
                // configuration, so it remains in effect for this and every later request.
                if (string.IsNullOrEmpty(machineId))
                {
                    // Lets try other machine identifier key, this one is unique enough to take it as example.
                    configuration.ClientContextConfiguration.MachineIdentifierKey = "Legacy.MachineBinding1";
                }
            }

            return new ClientContext(
                configuration.ClientContextConfiguration.UserIdentifierKey,
                configuration.ClientContextConfiguration.MachineIdentifierKey,
                contextProvider.GetContextForFloatingLicense());
        }

        /// <summary>
        /// The nameof value must match the {leaseToken} placeholder in the template for
        /// Routes.ResolveRoute to substitute the token.
        /// </summary>
        static Uri GetFloatingLeaseRoute(string leaseToken)
        {
            return new Uri(
                Routes.ResolveRoute(
                "/v1/license/floating/{leaseToken}", nameof(leaseToken), leaseToken),
                UriKind.Relative);
        }

        /// <summary>
        /// Same substitution as GetFloatingLeaseRoute, against the borrow route.
        /// </summary>
        static Uri GetBorrowLeaseRoute(string leaseToken)
        {
            return new Uri(
                Routes.ResolveRoute(
                    "/v1/license/borrow/{leaseToken}", nameof(leaseToken), leaseToken),
                UriKind.Relative);
        }

        /// <summary>
        /// Posts the organization and session identifiers as a JSON object and hands back the raw
        /// response stream; its format is left to the caller.
        /// </summary>
        public async Task<Result<Stream>> ActivateLicenseSession(string orgId, string sessionId, CancellationToken ct = default)
        {
            var content = new Dictionary<string, string>()
            {
                { "guid", sessionId },
                { "orgId", orgId }
            };
            using var requestContent = HttpExtensions.CreateJsonRequestContent(content);
            
            try
            {
                var response = await m_HttpClient.PostAsync(new Uri("/v1/activation/session", UriKind.Relative), requestContent, ct).ConfigureAwait(false);
                
                if (response.IsSuccessStatusCode)
                {
                    // The stream is returned without being read, so the caller owns consuming and
                    // disposing it.
                    return Result.Ok(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
                }
            }
            catch(OperationCanceledException)
            {
                // Failures carry Stream.Null rather than null, so a caller that reads the payload
                // without checking success gets an empty stream.
                return Result.Fail(ActivateSessionRequestTimedOut, Stream.Null);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to activate licensing session");
            }

            return Result.Fail("Failed to activate license session", Stream.Null);
        }

        public async Task<Result> DestroyLicenseSession(string sessionId, CancellationToken ct = default)
        {
            try
            {
                // The session identifier is concatenated into the path as given, without route
                // substitution.
                var response =  await m_HttpClient.DeleteAsync(new Uri($"/v1/activation/session/" + sessionId, UriKind.Relative), ct).ConfigureAwait(false);
                
                if (response.IsSuccessStatusCode)
                {
                    return Result.Ok(); 
                }
            }
            catch(OperationCanceledException)
            {
                // Stream.Null is passed here only to match the other session methods; the method's
                // return type carries no payload.
                return Result.Fail(DestroySessionRequestTimedOut, Stream.Null);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to destroy licensing session");
            }

            return Result.Fail($"Failed to destroy session " + sessionId);
        }

        /// <summary>
        /// Fetches the entitlement list as a raw stream, using the same Stream.Null fallback for
        /// every failure.
        /// </summary>
        public async Task<Result<Stream>> GetEntitlements(CancellationToken ct = default)
        {
            try
            {
                var response = await m_HttpClient.GetAsync(new Uri($"/v1/activation/entitlements/license", UriKind.Relative), ct);
                
                if (response.IsSuccessStatusCode)
                {
                    return Result.Ok(await response.Content.ReadAsStreamAsync(ct));    
                }
            }
            catch(OperationCanceledException)
            {
                return Result.Fail(GetEntitlementsRequestTimedOut, Stream.Null);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to getting entitlements list from remote");
            }
            
            return Result.Fail("Failed to get entitlements", Stream.Null);
        }

        /// <summary>
        /// Stores the bearer token in the static HeaderHttpHandler.TokenInfo, so it affects every
        /// client that uses that handler, not just this instance.
        /// </summary>
        public Result SetupHttpClientAccessToken(string accessToken = null)
        {
            if (accessToken != null)
            {
                // An explicit token only has trailing whitespace trimmed; the file is not
                // consulted.
                HeaderHttpHandler.TokenInfo = (accessToken.TrimEnd(), DateTime.UnixEpoch);
            }
            else
            {
                var file = Path.Combine(UnityPaths.HubUserDirectory, AccessTokenFileName);
                // Existence is checked through IFileSystem, but the read below opens the path
                // directly with StreamReader.
                if (!m_FileSystem.FileExists(file))
                {
                    return Result.Fail("Access token file doesn't exist: " + file);
                }
                try
                {
                    using var sr = new StreamReader(file);
                    var token = sr.ReadLine();
                    // Drops the first and last characters of the first line, removing the quotes
                    // of a JSON string. For example, the 5-character line "abc" in quotes gives
                    // Substring(1, 3), which is abc. A line shorter than two characters throws and
                    // is reported as a read failure; an empty file gives a null line, and null is
                    // stored.
                    accessToken = token?.Substring(1, token.Length - 2);
                    HeaderHttpHandler.TokenInfo = (accessToken, DateTime.UnixEpoch);
                }
                catch (IOException ioe)
                {
                    m_Logger.LogError(ioe, "I/O Exception caught while trying to read access token file: {FileName}", file);
                    return Result.Fail("Can not read access token file: " + file);
                }
                catch (Exception ex)
                {
                    m_Logger.LogError(ex, "Exception caught while trying to read access token file: {FileName}", file);
                    return Result.Fail("Can not read access token file: " + file);
                }
            }
            
            return Result.Ok();
        }

        /// <summary>
        /// Turns the borrow header into a day limit: 30 when the header is absent, 0 when it is
        /// blank, unparsable or yields no usable value, otherwise the smallest non-negative
        /// duration it lists.
        /// </summary>
        internal int ExtractMaxBorrowDurationFromHeaders(HttpResponseHeaders headers)
        {
            // The bool result is ignored. On a missing header values stays null, and the
            // null-conditional below turns that into the absent case.
            headers.TryGetValues(BorrowMaxDurationHeaderName, out var values);
            var jsonValue = values?.FirstOrDefault();
            
            if (jsonValue == null)
            {
                return k_DefaultMaxBorrowDurationDays;
            }

            // A header that is present but whitespace means borrowing is unavailable, unlike an
            // absent header, which gets the 30-day default.
            if (string.IsNullOrWhiteSpace(jsonValue))
            {
                return k_BorrowUnavailableDurationDays;
            }
            
            try
            {
                var borrowInformation = JsonConvert.DeserializeObject<BorrowInformation>(jsonValue);
                // Negative entries are ignored and the smallest remaining value wins. For example,
                // values 14, -1 and 7 give 7. JSON null, or no non-negative entry, ends at 0,
                // either through the null fallback or through the catch below.
                return borrowInformation?.MaxBorrowDurationDays.Values.Where(x => x >= 0).Min() ?? k_BorrowUnavailableDurationDays;
            }
            catch (Exception e)
            {
                m_Logger.LogError(e, "Exception caught while trying to extract max borrow duration from headers");
            }
            
            return k_BorrowUnavailableDurationDays;
        }
        
        /// <summary>
        /// Returns a fresh random GUID on each call and keeps no record of it.
        /// </summary>
        public Guid GenerateSessionId()
        {
            return Guid.NewGuid();
        }
    }
}
