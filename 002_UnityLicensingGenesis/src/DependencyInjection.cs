/*
 * Registers the licensing client in a dependency-injection container. Each entry point supplies an
 * IGenesisConfiguration, either read live from IConfiguration or given as a fixed instance.
 * SetupGenesisClient then adds the token cache, the client factory and the auth provider factory
 * as singletons, plus two named HTTP clients wrapped in Polly timeout and retry handlers.
 */
using System;
using System.Net.Http;
using Unity.Licensing.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Unity.Licensing.Genesis.Authentication;

namespace Unity.Licensing.Genesis
{
    public static class DependencyInjection
    {
        /// <summary>
        /// The 15-second timeout is added first, so it is the outer handler and limits the first
        /// try and both retries together. Transient failures (network errors, 5xx, 408) are retried
        /// after 500 ms and then after 1 s.
        /// </summary>
        private static IHttpClientBuilder ConfigureGenesisHttpClient(this IServiceCollection service)
        {
            return service
                .AddHttpClient("GenesisClient")
                .AddPolicyHandler(Policy.TimeoutAsync<HttpResponseMessage>(15))
                .AddTransientHttpErrorPolicy(builder =>
                    builder.WaitAndRetryAsync(
                        new[] { TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1) }
                    )
                );
        }

        public static IServiceCollection AddGenesisClientFromConfig(this IServiceCollection services, Action<IHttpClientBuilder> httpBuilder = null)
        {
            return services
                .AddSingleton<IGenesisConfiguration, DynamicGenesisConfiguration>()
                .SetupGenesisClient<GenesisClient>(httpBuilder);
        }

        public static IServiceCollection AddGenesisClient(this IServiceCollection services,
            IGenesisConfiguration configuration)
        {
            return services.AddGenesisClient<GenesisClient>(configuration);
        }
        
        /// <summary>
        /// T also needs a constructor taking HttpClient, IGenesisConfiguration and
        /// IAuthenticationTokenProvider, because the factory builds it by reflection with those
        /// three arguments.
        /// </summary>
        public static IServiceCollection AddGenesisClient<T>(this IServiceCollection services,
            IGenesisConfiguration configuration)
            where T : class, IGenesisClient, new()
        {
            return services
                .AddSingleton(configuration)
                .SetupGenesisClient<T>();
        }

        private static IServiceCollection SetupGenesisClient<T>(this IServiceCollection services, Action<IHttpClientBuilder> httpBuilder = null)
            where T : class, IGenesisClient, new()
        {
            services
                .AddSingleton<TokenCacheManager>()
                .AddSingleton<IGenesisClientFactory, GenesisClientFactory<T>>()
                .AddSingleton<IAuthProviderFactory, AuthProviderFactory>();

            var genesisClientBuilder = services.ConfigureGenesisHttpClient();
            
            // This client has the same overall 15-second limit, but waits 1 s and then 3 s between
            // attempts.
            services
                .AddHttpClient("AuthProvider")
                .AddPolicyHandler(Policy.TimeoutAsync<HttpResponseMessage>(15))
                .AddTransientHttpErrorPolicy(builder =>
                    builder.WaitAndRetryAsync(
                        new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3) }
                    )
                );

            // Only the "GenesisClient" builder is passed on, and only after its Polly handlers, so
            // handlers added here sit inside the timeout and retry.
            httpBuilder?.Invoke(genesisClientBuilder);

            return services;
        }
    }
}
