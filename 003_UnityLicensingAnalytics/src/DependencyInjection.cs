/*
 * Registers analytics in a service collection: a named HTTP client for event upload, and lazily
 * created singletons for the builder, configuration, BigQuery exporter and AnalyticService.
 * Resolving AnalyticService runs the caller's configure callback once through the builder
 * singleton. It then builds the tracer provider, which may resolve the configuration and the
 * exporter. InitAnalytics triggers that chain.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Unity.Licensing.Analytics.Exporters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Analytics
{
    public static class DependencyInjection
    {
        public static IServiceCollection AddAnalytics(this IServiceCollection services, Func<AnalyticBuilder, IServiceProvider, AnalyticBuilder> configure)
        {
            services.AddHttpClient("HttpAnalyticsSink", config =>
            {
                config.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                config.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                config.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
                config.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
            });

            services.AddSingleton(p => configure(new AnalyticBuilder(p), p));
            // A configuration supplied to the builder takes precedence over the host's
            // IConfiguration.
            services.AddSingleton<IAnalyticConfiguration>(p => new AnalyticConfiguration(p.GetService<AnalyticBuilder>().CustomConfiguration ?? p.GetService<Microsoft.Extensions.Configuration.IConfiguration>()));
            services.AddSingleton(p =>
            {
                var builder = p.GetService<AnalyticBuilder>();
                return new BigQueryExporter(p.GetService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger<BigQueryExporter>(), p.GetService<IAnalyticConfiguration>(),
                p.GetService<IHttpClientFactory>().CreateClient("HttpAnalyticsSink"), builder.Header, builder.OptOutExemptList, builder.EventsSchemaProperties);
            });
            services.AddSingleton(p =>
            {
                var builder = p.GetService<AnalyticBuilder>();
                // C# evaluates arguments left to right, so BuildTraceProvider fills
                // builder.Exporters before that list is passed on.
                return new AnalyticService(builder.BuildTraceProvider(), builder.Exporters, builder.SourceName, builder.CorrelationId);
            });
            return services;
        }

        /// <summary>
        /// Returns null when AddAnalytics was never called on the collection.
        /// </summary>
        public static AnalyticService InitAnalytics(this IServiceProvider provider) => provider.GetService<AnalyticService>();
    }
}
