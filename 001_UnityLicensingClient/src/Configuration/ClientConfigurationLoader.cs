/*
 * Fetches a JSON configuration document over HTTP for a named environment and writes it, indented,
 * to a cache file for that environment. LoadRemoteConfigurationAsync chains the two steps:
 * TryDownloadRemoteConfigurationAsync builds the URI and parses the body, using
 * GetStringContentAsync for the request itself, and CacheRemoteConfiguration writes the result.
 * Download, parse and write failures are logged as warnings and reported through a false flag or a
 * failed Result instead of being thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public class ClientConfigurationLoader : IConfigurationLoader
    {
        readonly ILogger<ClientConfigurationLoader> m_Logger;
        HttpClient m_HttpClient;

        public ClientConfigurationLoader(ILogger<ClientConfigurationLoader> logger, HttpClient httpClient)
        {
            m_HttpClient = httpClient;
            m_Logger = logger;
        }

        public async Task<Result<string>> LoadRemoteConfigurationAsync(Uri serviceConfigUri, string currentEnvironment, CancellationToken cancellationToken)
        {
            // On success the Result carries the indented JSON text exactly as it was written to
            // the cache file; ServicesConfiguration hashes this text to detect changes.
            var (success, remoteJsonConfiguration) = await TryDownloadRemoteConfigurationAsync(serviceConfigUri, currentEnvironment, cancellationToken);

            if (!success)
                return Result.Fail<string>("Failed to load remote configuration");

            return CacheRemoteConfiguration(remoteJsonConfiguration, currentEnvironment);
        }

        public async Task<(bool success, JObject remoteJsonConfiguration)> TryDownloadRemoteConfigurationAsync(Uri serviceConfigBaseUri, string currentEnvironment, CancellationToken cancellationToken)
        {
            // The environment name is added as one more path segment: a base whose path is
            // /config, with environment production, becomes /config/production on the same host.
            var serviceConfigUri = new Uri(serviceConfigBaseUri, Uri.UnescapeDataString(serviceConfigBaseUri.AbsolutePath) + "/" + currentEnvironment);

            try
            {
                var fetchResult = await GetStringContentAsync(serviceConfigUri, cancellationToken);
                if (!fetchResult.Success)
                {
                    m_Logger.LogWarning("Couldn't download remote config from: \"{ServiceConfigUri}\" result is: {Error}", serviceConfigUri, fetchResult.Error);
                    return (false, null);
                }

                // JObject.Parse throws a JsonReaderException, which is a JsonException, when the
                // body is not a JSON object; the first catch logs that as a deserialization
                // problem.
                var remoteJsonConfiguration = JObject.Parse(fetchResult.Value);
                m_Logger.LogInformation("Downloaded remote config from: \"{ServiceConfigUri}\"", serviceConfigUri);
                return (true, remoteJsonConfiguration);
            }
            catch (JsonException je)
            {
                m_Logger.LogWarning(je, "Unable to deserialize remote configuration. Exception: {Exception}", je);
            }
            catch (Exception e)
            {
                // HTTP errors and cancellation are already turned into a failed Result by
                // GetStringContentAsync, so this catch only sees other exceptions from parsing or
                // logging; either way the method returns (false, null).
                m_Logger.LogWarning(e, "Unable to download configuration from remote source located at: {ServiceConfigUri}. Exception: {Exception}", serviceConfigUri, e);
            }

            return (false, null);
        }

        async Task<Result<string>> GetStringContentAsync(Uri serviceConfigUri, CancellationToken cancellationToken)
        {
            // The request, and the response below, are disposed by using declarations when the
            // method returns, after the body has been read.
            using var request = new HttpRequestMessage(HttpMethod.Get, serviceConfigUri);
            try
            {
                using var response = await m_HttpClient.SendAsync(request, cancellationToken);
                // A non-success status gives a failed Result built from the code and reason
                // phrase, for example "NotFound, Not Found", and the body is not read.
                if (!response.IsSuccessStatusCode)
                    return Result.Fail<string>($"{response.StatusCode}, {response.ReasonPhrase}");

                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                return Result.Ok(responseString);
            }
            catch (Exception e)
            {
                // Exceptions from sending or reading, cancellation included, become a failed
                // Result that keeps only the message text.
                return Result.Fail<string>($"An error as occured while fetching config from {serviceConfigUri}: {e.Message}");
            }
        }

        public Result<string> CacheRemoteConfiguration(JObject remoteJsonConfiguration, string currentEnvironment)
        {
            // The cache path depends only on the environment name, so each environment has one
            // file, and each later download overwrites it.
            var cachedRemoteConfigFilePath = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(currentEnvironment);

            try
            {
                // The parent directory is created when it is missing, so writing succeeds on a
                // first run with no cache folder.
                var finalConfigDir = new FileInfo(cachedRemoteConfigFilePath).Directory;
                if (!finalConfigDir.Exists)
                    finalConfigDir.Create();

                using (var writer = new StringWriter())
                using (var jsonTextWriter = new JsonTextWriter(writer) {Formatting = Formatting.Indented})
                {
                    // Writing through the indented JsonTextWriter stores a readable multi-line
                    // file, and the same string is returned so callers work with exactly the
                    // cached content.
                    remoteJsonConfiguration.WriteTo(jsonTextWriter);

                    var str = writer.ToString();
                    File.WriteAllText(cachedRemoteConfigFilePath, str);

                    m_Logger.LogInformation("Unity remote config is updated: \"{CachedRemoteConfigFilePath}\"", cachedRemoteConfigFilePath);
                    return Result.Ok(str);
                }
            }
            catch (Exception e)
            {
                m_Logger.LogWarning(e, "Unable to cache remote configuration locally. Expected path: {CachedRemoteConfigFilePath}", cachedRemoteConfigFilePath);
                return Result.Fail<string>("Failed to cache remote configuration");
            }
        }
    }
}
