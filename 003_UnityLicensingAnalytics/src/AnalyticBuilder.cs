/*
 * Builds the OpenTelemetry tracer setup for analytics from fluent settings, and holds the values
 * that the DI registrations later pass to the BigQuery exporter and to AnalyticService. The With
 * methods only store state. BuildTraceProvider reads that state, resolves configuration and the
 * exporter from the service provider, and fills Exporters. It must therefore run before anything
 * reads Exporters. When analytics is disabled it returns null and leaves Exporters empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Licensing.Analytics.Exporters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Unity.Licensing.Analytics
{
    public class AnalyticBuilder
    {
        readonly IServiceProvider m_ServiceProvider;

        /// <summary>
        /// Set only by WithBigQueryProcessor; when false, BuildTraceProvider neither resolves nor
        /// adds the BigQuery exporter.
        /// </summary>
        bool m_IsBigQueryProcessorEnabled;

        /// <summary>
        /// Used only as the batch processor's scheduled delay; it changes only through
        /// WithBigQueryScheduledDelay.
        /// </summary>
        int m_BigQueryScheduledDelayMilliseconds = 5000;

        /// <summary>
        /// Called once by BuildTraceProvider. It may add its own processors to the builder, and the
        /// exporter it returns is appended to Exporters.
        /// </summary>
        Func<TracerProviderBuilder, IServiceProvider, BaseExporter<Activity>> m_ConfigureProvider;

        public Lazy<AnalyticHeader> Header { get; private set; }
        public string SourceName { get; private set; }
        public ActivityTraceId CorrelationId { get; private set; }
        public IDictionary<string, AnalyticSchema> EventsSchemaProperties { get; set; } = new Dictionary<string, AnalyticSchema>();
        public IConfiguration CustomConfiguration { get; set; }
        /// <summary>
        /// Collects the exporters added by BuildTraceProvider; AnalyticService receives this same
        /// list and replays early activities through it.
        /// </summary>
        public IList<BaseExporter<Activity>> Exporters { get; set; } = new List<BaseExporter<Activity>>();
        public ISet<string> OptOutExemptList { get; private set; } = new HashSet<string>();

        public AnalyticBuilder(IServiceProvider serviceProvider)
        {
            m_ServiceProvider = serviceProvider;
        }

        public AnalyticBuilder WithOptOutExemptList(ISet<string> events)
        {
            // Replaces the whole set instead of merging into it.
            OptOutExemptList = events;
            return this;
        }

        public AnalyticBuilder WithConfiguration(IConfiguration conf)
        {
            CustomConfiguration = conf;
            return this;
        }

        public AnalyticBuilder WithCorrelationId(ActivityTraceId correlationId)
        {
            CorrelationId = correlationId;
            return this;
        }

        public AnalyticBuilder WithSourceName(string sourceName)
        {
            SourceName = sourceName;
            return this;
        }

        public AnalyticBuilder WithCommonHeader(Lazy<AnalyticHeader> headerData)
        {
            Header = headerData;
            return this;
        }

        public AnalyticBuilder WithCommonHeader(AnalyticHeader headerData)
        {
            // The header is already built, so the Lazy hands back this same instance.
            Header = new Lazy<AnalyticHeader>(headerData);
            return this;
        }

        public AnalyticBuilder WithEventSchema(string eventName, AnalyticSchema schema)
        {
            // Dictionary.Add throws when an event name is registered twice or is null.
            EventsSchemaProperties.Add(eventName, schema);
            return this;
        }

        public AnalyticBuilder WithBigQueryProcessor()
        {
            m_IsBigQueryProcessorEnabled = true;
            return this;
        }

        public AnalyticBuilder WithBigQueryScheduledDelay(int scheduledDelayMilliseconds)
        {
            m_BigQueryScheduledDelayMilliseconds = scheduledDelayMilliseconds;
            return this;
        }

        public AnalyticBuilder WithCustomProviderConfiguration(Func<TracerProviderBuilder, IServiceProvider, BaseExporter<Activity>> configureProvider)
        {
            m_ConfigureProvider = configureProvider;
            return this;
        }

        public TracerProviderBuilder BuildTraceProvider()
        {
            var analyticConfig = m_ServiceProvider.GetService<IAnalyticConfiguration>();

            // Returning null here means AnalyticService gets no tracer provider, and its flush and
            // shutdown then report true.
            if (analyticConfig.IsAnalyticsDisabled)
            {
                return null;
            }

            var tracerProviderBuilder = Sdk.CreateTracerProviderBuilder()
                .SetResourceBuilder(
                    ResourceBuilder.CreateDefault().AddService("Licensing.Analytic")
                ).AddSource(SourceName);

            if (m_IsBigQueryProcessorEnabled)
            {
                var exporter = m_ServiceProvider.GetService<BigQueryExporter>();
                Exporters.Add(exporter);
                // Queues up to 2048 activities and exports them in batches every scheduled delay,
                // off the calling thread.
                var batchProcessor = new BatchActivityExportProcessor(exporter, 2048, m_BigQueryScheduledDelayMilliseconds);
                tracerProviderBuilder.AddProcessor(batchProcessor);
            }

            if (m_ConfigureProvider != null)
            {
                Exporters.Add(m_ConfigureProvider(tracerProviderBuilder, m_ServiceProvider));
            }

            // These settings are static and process-wide, and are applied only when analytics is
            // enabled. Forcing W3C IDs makes activity trace IDs the same format as the
            // ActivityTraceId correlation ID used as a parent context.
            Activity.DefaultIdFormat = ActivityIdFormat.W3C;
            Activity.ForceDefaultIdFormat = true;

            return tracerProviderBuilder;
        }
    }
}
