using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Logging.Log4Net
{
    public static class Log4NetServiceCollectionExtensions
    {
        /// <summary>
        /// Sends all logging of the container to the default log4net repository, set up by
        /// <paramref name="configureLog4Net"/>, and filtered by <paramref name="configureFilters"/>.
        /// </summary>
        public static IServiceCollection AddLogging(this IServiceCollection services,
            Action<Log4NetProviderBuilder> configureLog4Net, Action<LoggerFilterOptions> configureFilters)
        {
            var builder = new Log4NetProviderBuilder();
            configureLog4Net(builder);
            var provider = builder.ToProvider();

            services.AddLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddProvider(provider);
            });
            services.Configure(configureFilters);
            return services;
        }
    }
}
