/*
 * Registers a MappedKeyConfigurationSource on a configuration builder and returns the same builder
 * so that calls can be chained.
 */
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Client.Infrastructure
{
    public static class ConfigurationProviderExtensions
    {
        public static IConfigurationBuilder AddConfigurationToMappedKey(this IConfigurationBuilder builder,
            MappedKeyConfigurationSource mappedKeyConfigurationSource)
        {
            builder.Add(mappedKeyConfigurationSource);
            return builder;
        }
    }
}
