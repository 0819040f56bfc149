namespace Unity.Licensing.Analytics
{
    public interface IAnalyticConfiguration
    {
        /// <summary>
        /// Address the finished events are posted to.
        /// </summary>
        string BigQueryExportUrl { get; }

        /// <summary>
        /// Nothing is collected or sent.
        /// </summary>
        bool IsAnalyticsDisabled { get; }

        /// <summary>
        /// Only events of the opt-out exempt list are sent.
        /// </summary>
        bool IsOptedOut { get; }
    }
}
