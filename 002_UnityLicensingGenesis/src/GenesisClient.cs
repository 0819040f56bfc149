/*
 * Calls the licensing web services and returns every outcome as a result with a code instead of
 * throwing. Each public operation builds an endpoint from a configured base URL and a route, then
 * creates a request that accepts JSON or XML. The core SendRequest attaches a bearer token from
 * the token provider, sends the request through the HttpClient and maps the response: success
 * bodies become deserialized objects or raw streams, and failure bodies become codes and messages.
 * SendXmlRequest adds XML deserialization on top of it, while ConvertUlfLicenseErrorCode and
 * TryExtractErrorCode turn error text into numeric codes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;
using Newtonsoft.Json;
using Polly.Timeout;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Genesis.Models;
using System.IO;
using System.Xml.Serialization;

namespace Unity.Licensing.Genesis;

public class GenesisClient : IGenesisClient
{
    private const string k_ContentTypeApplicationProblemJson = "application/problem+json";
    private const string k_ContentTypeApplicationJson = "application/json";
    private const string k_ContentTypeTextXml = "text/xml";
    private const string k_ContentTypeTextHtml = "text/html";
    
    /// <summary>
    /// UserContext and LicenseForContext are the same path, and UserIrsOptOutStatusFormat takes the
    /// user id as {0}.
    /// </summary>
    public static class Routes
    {
        public const string UserInfo = "/api/users/me";
        public const string UserIrsOptOutStatusFormat = "/v1/users/{0}/ccpa/irs/opt";
        public const string UserSeats = "/licenses/v1/seats";
        public const string UserContext = "/licenses/v1/context";
        public const string LicenseForContext = "/licenses/v1/context";
        public const string UlfUpdatePoll = "/update/poll";
        public const string UlfTransaction = "/api/transactions";
        public const string UlfLicense = "/license.fcgi";
    }

    private readonly HttpClient m_HttpClient;
    private readonly IGenesisConfiguration m_GenesisConfiguration;
    private readonly IAuthenticationTokenProvider m_AuthenticationTokenProvider;
    
        
    /// <summary>
    /// Satisfies the new() constraint placed on client types, but leaves all three fields null, so
    /// only the three-argument constructor, which the factory calls, yields a working client.
    /// </summary>
    public GenesisClient() {}
    
    public GenesisClient(HttpClient httpClient, IGenesisConfiguration genesisConfiguration, IAuthenticationTokenProvider authenticationTokenProvider)
        : this()
    {
        m_HttpClient = httpClient;
        m_GenesisConfiguration = genesisConfiguration;
        m_AuthenticationTokenProvider = authenticationTokenProvider;
    }

    /// <summary>
    /// Each helper combines one configured base URL with a route through SetOrAppendPath, reading
    /// the base URL again on every call.
    /// </summary>
    private Uri GetCoreApiEndpoint(string path) => new UriBuilder(m_GenesisConfiguration.CoreBaseUrl).SetOrAppendPath(path).Uri;

    private Uri GetLicenseApiEndpoint(string path) => new UriBuilder(m_GenesisConfiguration.LicenseBaseUrl)
        .SetOrAppendPath(path).Uri;
    
    private Uri GetActivationApiEndpoint(string path) => new UriBuilder(m_GenesisConfiguration.ActivationBaseUrl)
        .SetOrAppendPath(path).Uri;
    
    private Uri GetIdentityApiEndpoint(string path) => new UriBuilder(m_GenesisConfiguration.IdentityBaseUrl)
        .SetOrAppendPath(path).Uri;
    
    /// <summary>
    /// A null or empty orgId leaves the plain seats URL. Otherwise the query-only relative URI
    /// replaces the query and keeps the path, so orgId 42 gives .../licenses/v1/seats?orgId=42.
    /// </summary>
    private Uri GetSeatsApiEndpoint(string orgId)
    {
        var baseUri = GetLicenseApiEndpoint(Routes.UserSeats);
        return string.IsNullOrEmpty(orgId) ? baseUri : new Uri(baseUri, $"?orgId={orgId}");
    }

    private Uri GetIRSOptOutApiEndpoint(string userId)
    {
        // This throws before any request is built, so GetIrsOptOutStatus throws here instead of
        // returning a failed result.
        if (string.IsNullOrEmpty(userId))
        {
            throw new ArgumentException("Parameter can not be null or empty", nameof(userId));
        }

        // For userId abc the route becomes /v1/users/abc/ccpa/irs/opt on the identity base URL.
        var route = string.Format(Routes.UserIrsOptOutStatusFormat, userId);
        return GetIdentityApiEndpoint(route);
    }
    
    /// <summary>
    /// The transaction id goes after the /api/transactions route on the license base URL.
    /// </summary>
    private Uri GetUlfTransactionEndpoint(string txId) => new UriBuilder(GetLicenseApiEndpoint(Routes.UlfTransaction))
        .SetOrAppendPath(txId).Uri;
    
    /// <summary>
    /// Asks for text/xml, which is used both for raw-stream responses and for XML-deserialized
    /// ones.
    /// </summary>
    private static HttpRequestMessage CreateRequestForStreamXmlResponse(HttpMethod method, Uri url)
    {
        return new HttpRequestMessage(method, url)
        {
            Headers = { Accept = { MediaTypeWithQualityHeaderValue.Parse(k_ContentTypeTextXml) } }
        };
    }
    
    private static HttpRequestMessage CreateRequestForJsonResponse(HttpMethod method, Uri url)
    {
        return new HttpRequestMessage(method, url)
        {
            Headers = { Accept = { MediaTypeWithQualityHeaderValue.Parse(k_ContentTypeApplicationJson) } }
        };
    }
    
    /// <summary>
    /// A token is required by default, so without one this returns 401 without contacting the
    /// server.
    /// </summary>
    public async Task<Result<UserInfo>> GetUserInfo(CancellationToken ct = default)
    {
        var request = CreateRequestForJsonResponse(HttpMethod.Get, GetCoreApiEndpoint(Routes.UserInfo));
        return await SendRequest<UserInfo>(request, ct: ct);
    }
    
    public async Task<Result<UserIRSOptStatus>> GetIrsOptOutStatus(string userId, CancellationToken ct = default)
    {
        var request = CreateRequestForJsonResponse(HttpMethod.Get, GetIRSOptOutApiEndpoint(userId));
        return await SendRequest<UserIRSOptStatus>(request, ct: ct); 
    }

    public Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request, CancellationToken ct = default)
    {
        return SendRequest<ActivationManagementResponse>(
            HttpMethod.Patch,
            GetLicenseApiEndpoint(Routes.UserSeats),
            request,
            ct: ct
        );
    }
    
    /// <summary>
    /// The body is sent as JSON, but the response comes back undecoded as a stream. Disposing the
    /// request on return leaves the returned response stream alone.
    /// </summary>
    public async Task<ResultWithCode<Stream>> UpdateLicenses(UpdateLicenseRequest request, CancellationToken ct = default)
    {
        using var httpRequest = CreateRequestForStreamXmlResponse(HttpMethod.Post, GetLicenseApiEndpoint(Routes.LicenseForContext));
        await httpRequest.SetJsonContent(request);
        return await SendRequest<Stream>(httpRequest, ct: ct);
    }
    
    /// <summary>
    /// Only orgId is used from the request; it goes into the query, and the GET carries a null
    /// payload.
    /// </summary>
    public Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request, CancellationToken ct = default)
    {
        return SendRequest<GetSeatsResponse>(
            HttpMethod.Get,
            GetSeatsApiEndpoint(request.orgId),
            null,
            ct: ct
        );
    }

    /// <summary>
    /// cmd carries the command's integer value. A bearer token is required only for the NEW
    /// command, and other commands still send one when the provider has it.
    /// </summary>
    public Task<ResultWithCode<LicenseResponse>> SendLicenseData(Stream license, LicenseCommand licenseCommand, string txId, CancellationToken ct = default)
    {
        var queryingUri = new UriBuilder(GetLicenseApiEndpoint(Routes.UlfUpdatePoll)) { Query = $"cmd={(int)licenseCommand}&tx_id={txId}" };
        return SendXmlRequest<LicenseResponse>(HttpMethod.Post, queryingUri.Uri, licenseCommand == LicenseCommand.NEW, license, ct: ct);
    }
    
    /// <summary>
    /// Because the response type is UlfLicenseTransactionResponse, JSON error bodies from this call
    /// get their codes from ConvertUlfLicenseErrorCode.
    /// </summary>
    public Task<ResultWithCode<UlfLicenseTransactionResponse>> BeginUlfLicenseTransaction(UlfLicenseTransactionRequest request, string txId, CancellationToken ct = default)
    {
        return SendRequest<UlfLicenseTransactionResponse>(
            HttpMethod.Put,
            GetUlfTransactionEndpoint(txId),
            request,
            ct: ct
        );
    }
    
    /// <summary>
    /// Works like SendLicenseData, but on the activation base URL, with upper-case CMD, TX and RX
    /// parameters and a raw stream as the result.
    /// </summary>
    public Task<ResultWithCode<Stream>> GetUlfLicense(Stream license, LicenseCommand licenseCommand, string txId, string rxId, CancellationToken ct = default)
    {
        var queryingUri = new UriBuilder(GetActivationApiEndpoint(Routes.UlfLicense)) { Query = $"CMD={(int)licenseCommand}&TX={txId}&RX={rxId}" };
        return SendXmlRequest<Stream>(HttpMethod.Post, queryingUri.Uri, licenseCommand == LicenseCommand.NEW, license, ct: ct);
    }

    /// <summary>
    /// Makes a request for JSON and deserializes the requested type for the caller.
    /// The payload is serialized as JSON before sent to the server.
    /// </summary>
    protected async Task<ResultWithCode<TResponse>> SendRequest<TResponse>(
        HttpMethod method, Uri url, object payload, CancellationToken ct = default)
        where TResponse : class
    {
        using var request = CreateRequestForJsonResponse(method, url);
        await request.SetJsonContent(payload);
        return await SendRequest<TResponse>(request, ct: ct);
    }
    
    /// <summary>
    /// Makes a request for XML and deserializes the requested type for the caller.
    /// The payload stream is sent to the server as XML content.
    /// </summary>
    protected async Task<ResultWithCode<TResponse>> SendXmlRequest<TResponse>(HttpMethod method, Uri url, bool requiresToken, Stream payload, CancellationToken ct = default)
        where TResponse : class
    {
        using var request = CreateRequestForStreamXmlResponse(method, url);
        request.SetXmlContent(payload);

        // Special case for Stream response types.
        if (typeof(TResponse).IsAssignableFrom(typeof(Stream)))
        {
            // IsAssignableFrom is true for Stream and its base types, so the core call returns the
            // body stream unread.
            return await SendRequest<TResponse>(request, requiresToken, ct);
        }
        
        // Any other type is fetched as a stream first and then deserialized below with
        // XmlSerializer.
        var result = await SendRequest<Stream>(request, requiresToken, ct);
         
        if (!result.Success)
        {
            // copy the request failure code and error message into the new result.
            return Result.Fail(result.Code, result.Error, default(TResponse));
        }

        using var responseStream = result.Value;
        try
        {
            var serializer = new XmlSerializer(typeof(TResponse));
            // The HTTP success code, such as 200, is kept on the result.
            return Result.Ok(serializer.Deserialize(responseStream) as TResponse, result.Code);
        }
        catch (Exception e)
        {
            // 1500 is the same client-side code that SendRequest uses for unexpected exceptions,
            // so callers see deserialization failures as client errors.
            const int errorCode = 1500;
            var message = $"An error occured while deserializing an XML response for type {typeof(TResponse)}: {e.Message}";
            return Result.Fail(errorCode, message, default(TResponse));
        }
    }
    
    /// <summary>
    /// Sends the request at provides the request in T type by deserializing.
    /// </summary>
    /// <param name="requiresToken">Whether this request requires an authorization bearer token for its request.</param>
    protected async Task<ResultWithCode<T>> SendRequest<T>(HttpRequestMessage request, bool requiresToken = true, CancellationToken ct = default)
        where T : class
    {
        try
        {
            // The token is fetched even when it is not required, so a call with an optional token
            // still sends one if the provider can supply it.
            var authToken = await m_AuthenticationTokenProvider.GetAuthToken();
            
            if (requiresToken && !authToken.Success)
            {
                // If a required token can't be obtained, the call ends as 401 with the provider's
                // error, before any network traffic.
                return Result.Fail<T>((int)HttpStatusCode.Unauthorized, authToken.Error);
            }
            
            if (authToken.Success)
            {
                // Set on the request, not on the shared HttpClient, as calls run concurrently.
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", authToken.Value.AccessToken);
            }

            // ResponseHeadersRead returns as soon as the headers arrive, so a stream result is
            // read from the network by the caller instead of being buffered here.
            var response = await m_HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            
            if (!response.IsSuccessStatusCode)
            {
                var message = $"Request ({request.Method} {request.RequestUri}) failed [{(int)response.StatusCode} {response.ReasonPhrase}]";

                if (response.StatusCode == HttpStatusCode.Unauthorized && m_AuthenticationTokenProvider is {})
                {
                    // token is cleared giving a chance for a new token when the request is retried,
                    // whichever way the error body is mapped below.
                    m_AuthenticationTokenProvider.ClearAuthToken();
                }

                if (response.Content is not null)
                {
                    // The body is read once as text and shared by the three content-type checks
                    // below. If none of them returns, the text is appended to the generic message.
                    var contents = await response.Content.ReadAsStringAsync(ct);

                    if (response.Content.Headers.ContentType?.MediaType == k_ContentTypeApplicationProblemJson)
                    {
                        try
                        {
                            var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(contents);
                            // Blank Title and Detail fall through to the generic message.
                            // Otherwise an errorCode extension wins over Status, and the message
                            // joins the two, e.g. Title Denied and Detail no seat give "Denied: no
                            // seat".
                            if (!string.IsNullOrWhiteSpace(problemDetails.Title + problemDetails.Detail))
                            {
                                return Result.Fail<T>(
                                    problemDetails.Extensions.ContainsKey("errorCode")
                                        ? int.Parse(problemDetails.Extensions["errorCode"].ToString())
                                        : problemDetails.Status, problemDetails.Title + ": " + problemDetails.Detail);
                            }
                        }
                        catch (JsonException)
                        {
                            message += " (unable to deserialize problem details)";
                        }
                    }
                 
                    if (response.Content.Headers.ContentType?.MediaType == k_ContentTypeApplicationJson)
                    {
                        try
                        {
                            var errorResponse = JsonConvert.DeserializeObject<ErrorMessage>(contents);
                            
                            // Messages are joined with ", ", so [a, b] becomes "a, b". The code is
                            // the HTTP status, except for ULF transaction responses.
                            if (errorResponse?.FullMessages?.Length > 0)
                            {
                                var errorCode = (int) response.StatusCode;

                                if (typeof(T) == typeof(UlfLicenseTransactionResponse))
                                {
                                    errorCode = ConvertUlfLicenseErrorCode(response.StatusCode, errorResponse.FullMessages);
                                }

                                return Result.Fail<T>(errorCode, string.Join(", ", errorResponse.FullMessages));
                            }
                        }
                        catch (JsonException)
                        {
                            message += " (unable to deserialize error message)";
                        }
                    }
                    
                    if (response.Content.Headers.ContentType?.MediaType == k_ContentTypeTextHtml)
                    {
                        // An HTML body containing Error [20100] yields code 20100 with the whole
                        // body as the message; without such a marker it falls through.
                        if (!string.IsNullOrWhiteSpace(contents) && TryExtractErrorCode(contents, out int errorCode))
                        {
                            return Result.Fail<T>(errorCode, contents);
                        }
                    }
                    
                    message += ": " + contents;
                }

                // Reached when no body mapping applies; the message then reads like "Request (GET
                // url) failed [404 Not Found]: body".
                return Result.Fail<T>((int)response.StatusCode, message);
            }
            
            if (response.Content is null)
            {
                return Result.Ok<T>(null, (int)response.StatusCode);
            }
            
            // The body stream is returned undisposed, so it passes to the caller with the result.
            if (typeof(T).IsAssignableFrom(typeof(Stream)))
            {
                #pragma warning disable CS8603
                return Result.Ok(await response.Content.ReadAsStreamAsync(ct) as T, (int)response.StatusCode);
                #pragma warning restore CS8603
            }
            return Result.Ok(JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(ct)), (int)response.StatusCode);
        }
        catch (Exception e) when (e is OperationCanceledException or TimeoutRejectedException)
        {
            // Covers the caller's cancellation as well as Polly's overall timeout, so both are
            // reported as 408.
            return Result.Fail<T>((int)HttpStatusCode.RequestTimeout, "Request timed out: " + e.Message);
        }
        catch (Exception e)
        {
            // Any other exception, including network failures still present after the retries and
            // JSON errors on success bodies, becomes 1500 with its message.
            return Result.Fail<T>(1500, "Internal Client Error: " + e.Message);
        }
    }
    
    private int ConvertUlfLicenseErrorCode(HttpStatusCode responseStatusCode, string[] errorMessageFullMessages)
    {
        // Only 422 responses are mapped; any other status is returned as its own number, e.g. 404.
        if (responseStatusCode == HttpStatusCode.UnprocessableEntity)
        {
            // The first message that matches any rule decides: exact texts are checked first, then
            // an embedded Error [n] code, then substrings. If no message matches, 422 is returned.
            foreach (var fullMessage in errorMessageFullMessages)
            {
                if (fullMessage == "serial is invalid" || fullMessage == "serial invalid")
                {
                    return 20110;
                }

                if (fullMessage == "serial is not assigned to you, please contact the owner of the organization.")
                {
                    return 20100;
                }

                if (fullMessage == "serial has reached the maximum number of activations.")
                {
                    return 20111;
                }

                if (TryExtractErrorCode(fullMessage, out int errorCode))
                {
                    return errorCode;
                }

                if (fullMessage.Contains("valid from"))
                {
                    return 20112;
                }

                if (fullMessage.Contains("expired on"))
                {
                    return 20113;
                }

                if (fullMessage.Contains("was activated manually"))
                {
                    return 20124;
                }

                if (fullMessage.Contains("can't be used from this IP address"))
                {
                    return 20126;
                }
            }
        }

        return (int)responseStatusCode;
    }

    /// <summary>
    /// Matches "Error [digits]" in any letter case and captures the digits; only the first match is
    /// used.
    /// </summary>
    private static readonly Regex k_GenesisUlfErrorMessageCodeRegex = new Regex("Error \\[(?<errorCode>\\d+)\\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static bool TryExtractErrorCode(string input, out int errorCode)
    {
        errorCode = 0;
        var regexMatch = k_GenesisUlfErrorMessageCodeRegex.Match(input);
        // errorCode stays 0 on failure. A digit run too large for int makes TryParse fail, so that
        // input counts as having no code.
        return regexMatch.Success && int.TryParse(regexMatch.Groups["errorCode"].Value, out errorCode);
    }
}
