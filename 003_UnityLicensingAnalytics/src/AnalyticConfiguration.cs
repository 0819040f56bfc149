/*
 * Reads analytics settings from an IConfiguration. Each setting falls back to its constant default
 * when the key is missing or no configuration was given. Opt-out defaults to true and disabled
 * defaults to false.
 */
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Analytics
{
    public class AnalyticConfiguration : IAnalyticConfiguration
    {
        readonly IConfiguration m_Config;

        public const string IsAnalyticsDisabledConfigKey = "Analytics::IsDisabled";
        const bool k_IsAnalyticsDisabledDefault = false;

        public const string IsAnalyticsOptedOutConfigKey = "Analytics::OptOut";
        const bool k_IsAnalyticsOptedOutDefault = true;

        public const string BigQueryExportUrlConfigKey = "Analytics::BigQueryExportUrl";
        const string k_BigQueryExportUrlDefault = "https://cdp.telemetry.example/v1/events";

        public const string BigQueryScheduledDelayMillisecondsConfigKey = "Analytics::BigQueryScheduledDelayMilliseconds";
        const int k_BigQueryScheduledDelayMillisecondsDefault = 5000;

        public AnalyticConfiguration(IConfiguration config)
        {
            m_Config = config;
        }

        /// <summary>
        /// Values are read from configuration on every access, not cached.
        /// </summary>
        public string BigQueryExportUrl => GetValue(BigQueryExportUrlConfigKey, k_BigQueryExportUrlDefault);

        public int BigQueryScheduledDelayMilliseconds => GetValue(BigQueryScheduledDelayMillisecondsConfigKey, k_BigQueryScheduledDelayMillisecondsDefault);

        /// <summary>
        /// Virtual, so subclasses can replace the disabled and opt-out decisions.
        /// </summary>
        public virtual bool IsAnalyticsDisabled => GetValue(IsAnalyticsDisabledConfigKey, k_IsAnalyticsDisabledDefault);

        public virtual bool IsOptedOut => GetValue(IsAnalyticsOptedOutConfigKey, k_IsAnalyticsOptedOutDefault);

        /// <summary>
        /// A null m_Config yields the default directly; with a configuration, a present but
        /// unconvertible value makes ConfigurationBinder throw instead of falling back.
        /// </summary>
        T GetValue<T>(string key, T defaultValue) => m_Config != null ? m_Config.GetValue(key, defaultValue) : defaultValue;
    }
}
