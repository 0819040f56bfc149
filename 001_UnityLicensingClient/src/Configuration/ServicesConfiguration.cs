/*
 * Wraps the application's IConfiguration and keeps a remotely hosted JSON configuration cached on
 * disk up to date. Initialize makes sure the cache directory exists, downloads the configuration
 * when no cached file is present, and then starts a long-running loop that downloads again each
 * polling period, one hour unless overridden. Each download goes through the configuration loader;
 * when the SHA-1 hash of the text differs from the last one seen, the configuration root is
 * reloaded and ConfigurationUpdated is raised. Dispose cancels the shared token, which stops
 * polling and any download using it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public class ServicesConfiguration : IServicesConfiguration
    {
        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check.
        /// </summary>
        internal event Action ConfigurationUpdated = () => { };

        IConfiguration m_Config;

        readonly IFileSystem m_FileSystem;
        readonly IConfigurationLoader m_ClientConfigurationLoader;
        /// <summary>
        /// Shared by the polling task, its timer and every download; cancelling it in Dispose stops
        /// all of them.
        /// </summary>
        readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();
        readonly CloudEnvironmentInfo m_CurrentEnvironmentInfo;
        readonly ILogger<ServicesConfiguration> m_Logger;

        readonly string m_CachedRemoteConfigFilePath;

        static readonly Uri k_DefaultServicesConfigBaseUri = new Uri("https://config-cdn.example/config");
        static readonly Uri k_DefaultServicesConfigBaseUri_China = new Uri("https://config-cdn-cn.example/config");

        internal const string ServicesConfigBaseUrlJsonPropertyName = "servicesConfigBaseUrl";
        internal const string ConfigurationPollingPeriodJsonPropertyName = "configurationPollingPeriod";

        /// <summary>
        /// The default period, replaced in the constructor when configurationPollingPeriod parses
        /// as a TimeSpan, for example "00:30:00" for thirty minutes.
        /// </summary>
        readonly TimeSpan m_TimerPeriod = TimeSpan.FromHours(1);
        /// <summary>
        /// Starts empty, so the first successful download never matches and always triggers a
        /// reload.
        /// </summary>
        internal byte[] m_lastComputedConfigFileHash = Array.Empty<byte>();

        public ServicesConfiguration(ILogger<ServicesConfiguration> logger, IConfiguration configuration, IFileSystem fileSystem, IConfigurationLoader configurationLoader)
        {
            m_Logger = logger;
            m_Config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            m_ClientConfigurationLoader = configurationLoader ?? throw new ArgumentNullException(nameof(configurationLoader));

            // The environment is read from local configuration before any remote data is loaded,
            // and it falls back to production when the value is absent.
            var currentEnvironment = this.GetConfigurationOrDefault("currentEnvironment", "production");
            m_CurrentEnvironmentInfo = new CloudEnvironmentInfo(currentEnvironment);
            m_CachedRemoteConfigFilePath = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(m_CurrentEnvironmentInfo.Name);

            // A value that does not parse as a TimeSpan is ignored without a log entry, and the
            // one-hour default stays.
            if (this.TryGetConfiguration(ConfigurationPollingPeriodJsonPropertyName, out string configurationPollingPeriodString) &&
                TimeSpan.TryParse (configurationPollingPeriodString, out TimeSpan timeSpan))
            {
                m_TimerPeriod = timeSpan;
                m_Logger.LogInformation("Configuration polling period is set manually to: \"{TimerPeriod:g}\"", m_TimerPeriod);
            }
        }

        public async Task Initialize()
        {
            DirectoryInfo configDir = null;
            try
            {
                var configDirPath = Path.GetDirectoryName(m_CachedRemoteConfigFilePath);
                configDir = new DirectoryInfo(configDirPath);
                if (!m_FileSystem.DirectoryExists(Path.GetDirectoryName(m_CachedRemoteConfigFilePath)))
                {
                    m_FileSystem.CreateDirectory(configDirPath);
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged; Initialize goes on to the download, whose cache
                // write is then reported by the loader if it fails too.
                m_Logger.LogError(e, "Unable to create config directory {configDir?.FullName}. Exception: {Exception}", configDir?.FullName ?? "UNKNOWN", e);
            }

            if (!m_FileSystem.FileExists(m_CachedRemoteConfigFilePath))
            {
                // In production the first download runs in the background and its errors are only
                // logged, so Initialize does not wait; other environments wait for it before
                // polling starts.
                if (m_CurrentEnvironmentInfo.Name == "production")
                {
                    TaskEx.RunAndForget(DownloadAndLoadRemoteConfigAsync, e =>
                    {
                        m_Logger.LogError(e, "Error downloading remote config");
                    });
                }
                else
                {
                    await DownloadAndLoadRemoteConfigAsync()
                        .ConfigureAwait(false);
                }
            }

            // Polling starts whether or not a cached file existed, and its first download happens
            // one full period later.
            StartPolling();
        }

        void StartPolling()
        {
            // The task from StartNew is not awaited, so the loop runs in the background and its
            // errors are handled only by the catches inside PollingTimerAsync.
            Task.Factory.StartNew(async () =>
                {
                    await PollingTimerAsync();
                }, m_CancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current)
                .ConfigureAwait(false);
        }

        public void Dispose() => m_CancellationTokenSource?.Cancel();

        async Task PollingTimerAsync()
        {
            try
            {
                using var timer = new PeriodicTimer(m_TimerPeriod);
                // Once the token is cancelled, WaitForNextTickAsync throws
                // OperationCanceledException, and the outer catch ends the loop quietly.
                while (await timer.WaitForNextTickAsync (m_CancellationTokenSource.Token))
                {
                    using var span = LicensingClientAnalytics.BackgroundProcessSpan(nameof(ServicesConfiguration), nameof(DownloadAndLoadRemoteConfigAsync));
                    try
                    {
                        // A failed result is recorded on the span but not logged here; the next
                        // tick tries again.
                        var result = await DownloadAndLoadRemoteConfigAsync();
                        if (!result.Success)
                            span.SetExecutionResult(false, result.Error);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // A failed poll is logged and the next period tries again.
                        m_Logger.LogError(e, "Error downloading remote config");
                        span.SetExecutionResult(false, e.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
        }

        internal async Task<Result> DownloadAndLoadRemoteConfigAsync()
        {
            // The base URI setting is read on every call, so a change picked up by an earlier
            // reload applies to the next download.
            var serviceConfigUri = this.GetConfigurationOrDefault(ServicesConfigBaseUrlJsonPropertyName, GetDefaultServicesConfigBaseUri());
            var result = await m_ClientConfigurationLoader.LoadRemoteConfigurationAsync(serviceConfigUri, m_CurrentEnvironmentInfo.Name, m_CancellationTokenSource.Token);

            if (!result.Success)
                return Result.Fail(result.Error);

            // Comparing hashes of the cached JSON text means an unchanged document causes neither
            // a reload nor a ConfigurationUpdated event.
            if (IsNewConfigurationSame(result.Value, out var newHash))
            {
                m_Logger.LogDebug("Remote configuration has not changed");
                return Result.Ok();
            }

            // The hash is stored before reloading, so this same content is not reloaded on a later
            // poll.
            m_lastComputedConfigFileHash = newHash;

            // The ConfigurationRoot calls ReadConfiguration() on itself and OnReload()
            // on its providers when it is being reloaded. See the ConfigurationRoot.Reload()
            ((ConfigurationRoot)m_Config).Reload();
            // Raised only after the reload, so listeners read the new values.
            ConfigurationUpdated();
            return Result.Ok();
        }

        bool IsNewConfigurationSame(string configValue, out byte[] newHash)
        {
            using SHA1 sha1 = SHA1.Create();
            newHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(configValue));
            // The span comparison checks the bytes one by one; arrays of different lengths, such
            // as the initial empty array against a 20-byte hash, are unequal.
            return newHash.AsSpan().SequenceEqual(m_lastComputedConfigFileHash.AsSpan());
        }

        public bool TryGetConfiguration<T>(string key, out T value)
        {
            // A missing section binds to null for reference and nullable types, which gives false;
            // for a non-nullable value type it binds to the default, which is not null and so
            // gives true.
            value = m_Config.GetSection(key).Get<T>();
            return value != null;
        }

        public bool TryGetUtcDateTime(string key, out DateTime value)
        {
            value = m_Config.GetSection(key).Get<DateTime>();
            // A missing key binds to default(DateTime) and counts as absent, so an explicit
            // DateTime.MinValue is also reported false; ToUniversalTime treats an Unspecified kind
            // as local time.
            if (value != default)
            {
                value = value.ToUniversalTime();
                return true;
            }

            return false;
        }

        /// <summary>
        /// GetValue returns defaultValue when the key is missing, and otherwise converts the stored
        /// string to T.
        /// </summary>
        public T GetConfigurationOrDefault<T>(string key, T defaultValue) => m_Config.GetValue(key, defaultValue);

        /// <summary>
        /// AsEnumerable flattens the keys of every provider into pairs of a colon-separated path
        /// and its value.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetConfigs() => m_Config.AsEnumerable();

        /// <summary>
        /// Chooses the alternate regional base URI when the environment's Extension is "china", and
        /// the default otherwise.
        /// </summary>
        Uri GetDefaultServicesConfigBaseUri() => m_CurrentEnvironmentInfo.Extension == "china" ? k_DefaultServicesConfigBaseUri_China : k_DefaultServicesConfigBaseUri;

     }
}
