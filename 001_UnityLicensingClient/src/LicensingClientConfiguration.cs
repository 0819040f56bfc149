using System;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Exposes the licensing client specific configuration that was loaded by the configuration system.
    /// </summary>
    public class LicensingClientConfiguration : ILicensingClientConfiguration
    {
        /// <summary>
        /// The name of the configuration key for the auto shut down feature. The configuration value
        /// provided is in seconds, though it internally converts to ms.
        /// </summary>
        internal const string AutoShutdownDelaySecondsConfigKey = "autoShutdownDelaySeconds";

        /// <summary>
        /// When set to `true`, automatically apply proxy configurations from Unity.ProxyConfigurations
        /// configuration file. Note that if this configuration value is false, then the Unity.ProxyConfigurations
        /// configuration file won't even be read in by the configuration file reader, and no attempts
        /// will be made to resolve or apply proxy configs from the configuration file.
        /// </summary>
        internal const string EnableProxyAutoconfigKey = "enableProxyAutoconfig";

        /// <summary>
        /// The default value for the enableProxyAutoconfigKey configuration value. When this value
        /// is set to false, the Unity.ProxyConfigurations configuration file won't even be read in
        /// by the file reader, and no attempts will be made to resolve or apply proxy configs from
        /// the configuration file.
        /// </summary>
        internal const bool EnableProxyAutoconfigDefault = false;

        private readonly ILogger<LicensingClientConfiguration> m_Logger;

        private readonly IServicesConfiguration m_Configuration;

        internal const string UpdateLicenseIntervalMinutesConfig = "licenseUpdateMaxIntervalMinutes";
        internal const string EditorUpdateLicenseTimeoutSecConfig = "clientUpdateLicenseTimeoutSec";
        internal const string EditorResolveEntitlementsTimeoutSecConfig = "clientResolveEntitlementsTimeoutSec";
        internal const string BorrowFeatureStatusPollingIntervalMinutesConfig = "borrowFeatureStatusPollingIntervalMinutes";

        /// <summary>
        /// Out-of-range values clamp to 5..1440 minutes, e.g. 3 becomes 5 and 2000 becomes 1440.
        /// </summary>
        internal BoundedConfig<int> k_EntitlementLicenseUpdateMinutes = new BoundedConfig<int>
        {
            Key = UpdateLicenseIntervalMinutesConfig,
            Units = "minutes",
            Min = 5,
            Max = 1440,
            Default = 1440
        };

        /// <summary>
        /// Clamped to 0.5..60 seconds, so 0 becomes 0.5 and 120 becomes 60.
        /// </summary>
        internal BoundedConfig<float> k_EditorUpdateLicenseTimeoutSec = new BoundedConfig<float>
        {
            Key = EditorUpdateLicenseTimeoutSecConfig,
            Units = "seconds",
            Min = 0.5f,
            Max = 60.0f,
            Default = 30.0f
        };

        internal BoundedConfig<float> k_EditorResolveEntitlementsTimeoutSec = new BoundedConfig<float>
        {
            Key = EditorResolveEntitlementsTimeoutSecConfig,
            Units = "seconds",
            Min = 0.5f,
            Max = 60.0f,
            Default = 30.0f
        };

        /// <summary>
        /// UseDefault is set, so any value outside 1..10 minutes falls back to 1 instead of the
        /// nearest bound, e.g. 15 becomes 1.
        /// </summary>
        internal BoundedConfig<int> k_BorrowFeatureStatusPollingIntervalMinutes = new BoundedConfig<int>
        {
            Key = BorrowFeatureStatusPollingIntervalMinutesConfig,
            Units = "minutes",
            UseDefault = true,
            Min = 1,
            Max = 10,
            Default = 1
        };

        /// <summary>
        /// Constructs a new <see cref="LicensingClientConfiguration"/> instance.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="servicesConfiguration">The configuration system for the service.</param>
        public LicensingClientConfiguration(ILogger<LicensingClientConfiguration> logger, IServicesConfiguration servicesConfiguration)
        {
            m_Configuration = servicesConfiguration;
            m_Logger = logger;
        }

        /// <summary>
        /// Gets the license update minimum interval.
        /// </summary>
        public TimeSpan LicenseUpdateInterval => TimeSpan.FromMinutes(k_EntitlementLicenseUpdateMinutes.GetConfigurationOrDefault(m_Configuration, m_Logger));

        /// <summary>
        /// Gets the license update network timeout.
        /// </summary>
        public TimeSpan EditorUpdateLicenseTimeout => TimeSpan.FromSeconds(k_EditorUpdateLicenseTimeoutSec.GetConfigurationOrDefault(m_Configuration, m_Logger));

        /// <summary>
        /// Gets the license resolution network timeout.
        /// </summary>
        public TimeSpan EditorResolveEntitlementsTimeout => TimeSpan.FromSeconds(k_EditorResolveEntitlementsTimeoutSec.GetConfigurationOrDefault(m_Configuration, m_Logger));

        /// <summary>
        /// Gets the polling interval for checking borrow feature status.
        /// </summary>
        public TimeSpan BorrowFeatureStatusPollingInterval => TimeSpan.FromMinutes(k_BorrowFeatureStatusPollingIntervalMinutes.GetConfigurationOrDefault(m_Configuration, m_Logger));

        /// <summary>
        /// Gets the number of milliseconds to wait before automatically shutting down the client.
        /// </summary>
        public double AutoShutdownMs
        {
            get
            {
                // With no configuration the delay is 0 ms.
                if (m_Configuration == null)
                {
                    return 0;
                }
                else
                {
                    // This value has no bounds check; e.g. 2.5 seconds yields 2500 ms and a
                    // negative setting stays negative.
                    var seconds = m_Configuration.GetConfigurationOrDefault<double>(AutoShutdownDelaySecondsConfigKey, 0);
                    return seconds * 1000;
                }
            }
        }
    }

    /// <summary>
    /// A configuration of values to read.
    /// </summary>
    /// <typeparam name="T">The anticipated type of the value.</typeparam>
    public record BoundedConfig<T> where T : IComparable<T>
    {
        /// <summary>
        /// The key of the configuration value.
        /// </summary>
        public required string Key { get; init; }

        /// <summary>
        /// The measurement units of the configuration value. E.g. "Gigabytes"
        /// </summary>
        public string Units { get; init; }

        /// <summary>
        /// If <see langword="true"/>, the default value is used for out-of-range values. Else the min/max is used to clamp the value
        /// </summary>
        public bool UseDefault { get; init; } = false;

        /// <summary>
        /// The lowest value of the configuration.
        /// </summary>
        public required T Min { get; init; }

        /// <summary>
        /// The greatest value of the configuration.
        /// </summary>
        public required T Max { get; init; }

        /// <summary>
        /// If min/max test fails, this default value is used.
        /// </summary>
        public required T Default { get; init; }

        /// <summary>
        /// Ties return the first argument in MMin and the second in MMax; for comparable values
        /// the result is the same either way.
        /// </summary>
        private static T MMin(T v1, T v2) => v1.CompareTo(v2) > 0 ? v2 : v1;
        private static T MMax(T v1, T v2) => v1.CompareTo(v2) > 0 ? v1 : v2;
        /// <summary>
        /// Clamp(value, min, max) is min(max, max(value, min)), e.g. Clamp(70, 0.5, 60) is 60 and
        /// Clamp(0.1, 0.5, 60) is 0.5.
        /// </summary>
        private static T Clamp(T value, T min, T max) => MMin(max, MMax(value, min));

        /// <summary>
        /// Get the configuration (tagged <see cref="Key"/>) or the default value.
        /// </summary>
        /// <param name="servicesConfiguration"></param>
        /// <param name="logger"></param>
        /// <returns>The configuration value or default</returns>
        public T GetConfigurationOrDefault(IServicesConfiguration servicesConfiguration, ILogger logger)
        {
            // A missing key yields Default, which is expected to lie within Min..Max so it passes
            // the range check unchanged.
            var value = servicesConfiguration.GetConfigurationOrDefault(Key, Default);
            // Both bounds are inclusive, so exactly Min or Max is accepted without a warning.
            if (value.CompareTo(Min) < 0 || value.CompareTo(Max) > 0)
            {
                var overriddenVal = UseDefault ? Default : Clamp(value, Min, Max);
                var overriddenValueMessage = UseDefault ? "Using default value ({OverriddenVal} " + Units + ")" : "Value clamped at {OverriddenVal} " + Units;
                // Interpolated text would be taken as a template, so braces are doubled to leave
                // {Key}, {Val} and the other placeholders for the logger, while Units is pasted
                // into the text directly.
                logger.LogWarning($"Invalid value for {{Key}} ({{Val}} {Units}). " +
                                  $"Value should be between {{Min}} and {{Max}} {Units}. " +
                                  overriddenValueMessage,
                    Key, value, Min, Max, overriddenVal);
                value = overriddenVal;
            }

            return value;
        }
    }
}
