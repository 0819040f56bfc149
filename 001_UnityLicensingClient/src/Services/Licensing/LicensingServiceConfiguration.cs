/*
 * Reads licensing-server settings from IServicesConfiguration, and reads the toolset from the
 * process environment first. The server base URL is resolved once, on first use, through a Lazy. A
 * valid URL under the SERVER_BASE_URL configuration entry wins, then a valid
 * licensingServiceBaseUrl key, and otherwise the result is null. Messages written during that
 * resolution go both to the logger and to an in-memory buffer. IsValid hands that buffer back, so
 * callers can show why the server is not enabled. A null configuration makes the URL and the
 * toolset null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Licensing
{
    public class LicensingServiceConfiguration
    {
        private readonly ILogger<LicensingServiceConfiguration> k_Logger;

        internal const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";

        internal const string LicensingServerBaseUrlConfigEnvVarKey = "SERVER_BASE_URL";

        internal const string LicensingServerBaseUrlEnvVarName = "UNITY_LICENSING_SERVER_BASE_URL";
        
        internal const string ToolsetConfigKey = "toolset";
        
        internal const string LicensingServerToolsetEnvVarName = "UNITY_LICENSING_SERVER_TOOLSET";

        internal const string OfflineValidityEndingNotificationIntervalDaysKey =
            "offlineValidityEndingNotificationIntervalDays";

        /// <summary>
        /// UnityUserDirectory is read when the instance is constructed, and TargetPath falls back
        /// to this licenses folder.
        /// </summary>
        private readonly string m_DefaultTargetPath = Path.Combine(UnityPaths.UnityUserDirectory, "licenses");
        private readonly IServicesConfiguration m_ServicesConfiguration;

        private readonly Lazy<Uri> m_LicensingServiceBaseUrl;

        /// <summary>
        /// One format string feeds both sinks. The positional {0}/{1} placeholders work as
        /// composite formatting for the StringWriter and as template holes for the logger.
        /// </summary>
        private void LogToBoth(LogLevel level, string message, params object[] args)
        {
            m_ErrorMessage.WriteLine(message, args);
            k_Logger.Log(level, message, args);
        }

        /// <summary>
        /// Collects every message LogToBoth wrote. Because URL resolution runs once, it holds only
        /// the text from that one run.
        /// </summary>
        private StringWriter m_ErrorMessage = new StringWriter();

        /// <summary>
        /// Bounds and default for the licensingServiceTimeoutSec key: 10 to 300 seconds, 60 by
        /// default. LicensingServiceTimeout reads them through GetConfigurationOrDefault.
        /// </summary>
        internal BoundedConfig<int> k_LicensingServerTimeoutSeconds = new BoundedConfig<int>
        {
            Units = "seconds",
            Key = "licensingServiceTimeoutSec",
            Min = 10,
            Max = 300,
            Default = 60
        };

        internal const string LicensingServiceTimeoutSecondsConfigKey = "licensingServiceTimeoutSec";

        public LicensingServiceConfiguration(ILogger<LicensingServiceConfiguration> logger,
            IServicesConfiguration servicesConfiguration)
        {
            m_ServicesConfiguration = servicesConfiguration;
            k_Logger = logger;
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);

            // The factory runs on the first read of LicensingServiceBaseUrl. Its result, null
            // included, is cached, so these log lines appear once per instance.
            m_LicensingServiceBaseUrl = new Lazy<Uri>(() =>
            {
                if (m_ServicesConfiguration is null) return null;

                if (servicesConfiguration.TryGetConfiguration<string>(LicensingServerBaseUrlConfigEnvVarKey,
                        out string licensingServerBaseUrl) && !string.IsNullOrWhiteSpace(licensingServerBaseUrl))
                {
                    // An invalid environment URL is logged as an error, and resolution falls
                    // through to the config-file key instead of stopping.
                    if (!CommonUtils.TryGetValidServiceUrl(licensingServerBaseUrl, out Uri validLicensingServerBaseUrl))
                    {
                        LogToBoth(LogLevel.Error,
                            "Error while reading Floating license server URL: {0}. Make sure the {1} environment variable refers to a valid URL",
                            licensingServerBaseUrl, LicensingServerBaseUrlEnvVarName);
                    }
                    else
                    {
                        LogToBoth(LogLevel.Information,
                            "Floating license server URL is: {0} (via environment)", licensingServerBaseUrl);
                        return validLicensingServerBaseUrl;
                    }
                }

                if (m_ServicesConfiguration.TryGetConfiguration(LicensingServiceBaseUrlConfigKey,
                        out string configBaseUrl))
                {
                    if (!CommonUtils.TryGetValidServiceUrl(configBaseUrl, out Uri validBaseUrl))
                    {
                        LogToBoth(LogLevel.Error,
                            "Error while reading Floating license server URL: {0}. Make sure the {1} key refers to a valid URL",
                            configBaseUrl, LicensingServiceBaseUrlConfigKey);
                    }
                    else
                    {
                        LogToBoth(LogLevel.Information,
                            "Floating license server URL is: {0} (via config file)", configBaseUrl);
                        return validBaseUrl;
                    }
                }

                LogToBoth(LogLevel.Warning, "Floating license server is not configured");

                return null;
            });
        }

        public Uri LicensingServiceBaseUrl => m_LicensingServiceBaseUrl.Value;

        public string Toolset
        {
            get
            {
                if (m_ServicesConfiguration is null) return null;

                // The toolset variable is read directly from the process, not through the
                // configuration, and wins when it is not blank. Otherwise whatever
                // TryGetConfiguration writes into toolset is returned.
                string toolset = Environment.GetEnvironmentVariable(LicensingServerToolsetEnvVarName);
                if (!string.IsNullOrWhiteSpace(toolset))
                {
                    k_Logger.LogInformation("Floating license server toolset is: {0} (via {1})", toolset,
                        "environment");
                    return toolset;
                }

                if (m_ServicesConfiguration.TryGetConfiguration(ToolsetConfigKey, out toolset))
                {
                    k_Logger.LogInformation("Floating license server toolset is: {0} (via {1})", toolset,
                        "config file");
                }

                return toolset;
            }
        }

        public IList<double> OfflineValidityEndingNotificationIntervalDays
        {
            get
            {
                try
                {
                    if (m_ServicesConfiguration.TryGetConfiguration(
                            OfflineValidityEndingNotificationIntervalDaysKey,
                            out string offlineValidityEndingNotificationIntervalDaysString))
                        return string.IsNullOrEmpty(offlineValidityEndingNotificationIntervalDaysString)
                            ? new List<double>()
                            : offlineValidityEndingNotificationIntervalDaysString.Split(',').Select(Convert.ToDouble)
                                .OrderByDescending(x => x).ToList();
                }
                catch (Exception e)
                {
                    k_Logger.LogError(e,
                        "Could not parse {ConfigKey}, exceptionMessage: {ExceptionMessage}",
                        OfflineValidityEndingNotificationIntervalDaysKey, e.Message);
                }

                return null;
            }
        }

        public TimeSpan LicensingServiceTimeout =>
            TimeSpan.FromSeconds(k_LicensingServerTimeoutSeconds
                .GetConfigurationOrDefault(m_ServicesConfiguration, k_Logger));

        public string TargetPath =>
            m_ServicesConfiguration.GetConfigurationOrDefault("targetPath", m_DefaultTargetPath);

        public ClientContextConfiguration ClientContextConfiguration { get; }

        public bool IsLicenseServiceEnabled => LicensingServiceBaseUrl != null;

        /// <summary>
        /// IsLicenseServiceEnabled is read before the buffer so that the lazy URL resolution has
        /// already run and its messages are in errorMessage. If the two lines were swapped, a first
        /// call would return an empty message.
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            var isValid = IsLicenseServiceEnabled;
            errorMessage = m_ErrorMessage.ToString();
            return isValid;
        }
    }
}
