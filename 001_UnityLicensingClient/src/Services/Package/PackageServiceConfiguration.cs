/*
 * Reads the package access control list base URL, update interval and retry count from the
 * services configuration. The URL is resolved lazily, once per instance. Any warning or error from
 * that step goes both to the logger and to an in-memory buffer, and IsValid returns the buffer so
 * a caller can report why setup failed. The interval and retry count are read again on every
 * property access, using the bounds and defaults declared in the BoundedConfig fields.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Reads the package access control list settings from the services configuration.
    /// </summary>
    public class PackageServiceConfiguration
    {
        internal const string PackageAccessControlListBaseUrlConfigKey = "packageAccessControlListBaseUrl";
        internal const string PackageAccessControlListUpdateIntervalHoursConfigKey = "packageAccessControlListUpdateIntervalHours";
        internal const string PackageAccessControlListUpdateRetryCountConfigKey = "packageAccessControlListUpdateRetryCount";

        /// <summary>
        /// Held between 1 hour and 30 days, so a zero interval cannot make the refresh spin.
        /// </summary>
        internal BoundedConfig<int> k_UpdateIntervalHours = new BoundedConfig<int>
        {
            Key = PackageAccessControlListUpdateIntervalHoursConfigKey,
            Units = "hours",
            Min = 1,
            Max = 720,
            Default = 24
        };

        /// <summary>
        /// Zero retries is inside the allowed range. GetConfigurationOrDefault applies the limits
        /// and the default of 3.
        /// </summary>
        internal BoundedConfig<int> k_UpdateRetryCount = new BoundedConfig<int>
        {
            Key = PackageAccessControlListUpdateRetryCountConfigKey,
            Units = "retries",
            Min = 0,
            Max = 10,
            Default = 3
        };

        readonly IServicesConfiguration m_ServicesConfiguration;
        readonly ILogger<PackageServiceConfiguration> m_Logger;
        readonly Lazy<Uri> m_PackageAccessControlListBaseUrl;
        /// <summary>
        /// Collects every message written through LogToBoth and is never cleared. Because the URL
        /// lambda runs only once, it holds at most one message.
        /// </summary>
        readonly StringWriter m_ErrorMessage = new StringWriter();

        public PackageServiceConfiguration(IServicesConfiguration servicesConfiguration, ILogger<PackageServiceConfiguration> logger)
        {
            m_ServicesConfiguration = servicesConfiguration;
            m_Logger = logger;

            // Resolved once, so the outcome is logged at most once per instance.
            m_PackageAccessControlListBaseUrl = new Lazy<Uri>(() =>
            {
                // A missing key and a blank value are treated the same way: a warning is logged
                // and the URL is null.
                if (!m_ServicesConfiguration.TryGetConfiguration(PackageAccessControlListBaseUrlConfigKey, out string baseUrl) ||
                    string.IsNullOrWhiteSpace(baseUrl))
                {
                    LogToBoth(LogLevel.Warning, "Package access control list URL is not configured");
                    return null;
                }

                // A value that fails validation is logged together with its key name, so the bad
                // setting can be found, and the URL is null.
                if (!CommonUtils.TryGetValidServiceUrl(baseUrl, out Uri validBaseUrl))
                {
                    LogToBoth(LogLevel.Error,
                        "Error while reading package access control list URL: {0}. Make sure the {1} key refers to a valid URL",
                        baseUrl, PackageAccessControlListBaseUrlConfigKey);
                    return null;
                }

                return validBaseUrl;
            });
        }

        void LogToBoth(LogLevel level, string message, params object[] args)
        {
            // The same format string and arguments go to both sinks, so the {0}/{1} placeholders
            // are filled in the buffered text.
            m_ErrorMessage.WriteLine(message, args);
            m_Logger.Log(level, message, args);
        }

        public Uri PackageAccessControlListBaseUrl => m_PackageAccessControlListBaseUrl.Value;

        /// <summary>
        /// Read on each access, so a configuration change is seen. With the default of 24, the
        /// result is a 24-hour TimeSpan.
        /// </summary>
        public TimeSpan PackageEntitlementsUpdateInterval =>
            TimeSpan.FromHours(k_UpdateIntervalHours.GetConfigurationOrDefault(m_ServicesConfiguration, m_Logger));

        public int PackageEntitlementsUpdateRetryCount =>
            k_UpdateRetryCount.GetConfigurationOrDefault(m_ServicesConfiguration, m_Logger);

        /// <summary>
        /// The message holds what was logged while resolving the URL.
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            // Reading the property first forces the lazy resolution, so the buffer already holds
            // its message when the next line reads it. Swapping the two lines would return an
            // empty message on the first call.
            var isValid = PackageAccessControlListBaseUrl != null;
            errorMessage = m_ErrorMessage.ToString();
            return isValid;
        }
    }
}
