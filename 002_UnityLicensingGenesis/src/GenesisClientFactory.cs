/*
 * Builds licensing clients of type T. Each Create method gets an authentication token provider
 * from the auth provider factory and passes it, together with the shared configuration and a new
 * named HttpClient, to T's three-argument constructor.
 */
using System.Net.Http;
using Unity.Licensing.Genesis.Authentication;
using System;

namespace Unity.Licensing.Genesis
{
    public class GenesisClientFactory<T> : IGenesisClientFactory where T : class, IGenesisClient, new()
    {
        private IHttpClientFactory m_HttpClientFactory;
        private IGenesisConfiguration m_Configuration;
        private IAuthProviderFactory m_AuthProviderFactory;
        
        public GenesisClientFactory(IHttpClientFactory httpClientFactory, IGenesisConfiguration configuration, IAuthProviderFactory authProviderFactory)
        {
            m_HttpClientFactory = httpClientFactory;
            m_Configuration = configuration;
            m_AuthProviderFactory = authProviderFactory;
        }
        
        public IGenesisClient CreateFromLogin(string username, string password)
        {
            var provider = m_AuthProviderFactory.CreateFromLogin(username, password);
            return CreateFromAuthProvider(provider);
        }

        public IGenesisClient CreateFromToken(string token)
        {
            var provider = m_AuthProviderFactory.CreateFromToken(token);
            return CreateFromAuthProvider(provider);
        }

        public IGenesisClient CreateFromTokenCache()
        {
            var provider = m_AuthProviderFactory.CreateFromTokenCacheManager();
            return CreateFromAuthProvider(provider);
        }

        /// <summary>
        /// Activator.CreateInstance picks T's constructor taking (HttpClient,
        /// IGenesisConfiguration, IAuthenticationTokenProvider) and throws if there is none. Each
        /// call gets its own HttpClient, so header changes made by one client don't reach another.
        /// </summary>
        public IGenesisClient CreateFromAuthProvider(IAuthenticationTokenProvider provider)
        {
            return Activator.CreateInstance(typeof(T), m_HttpClientFactory.CreateClient("GenesisClient"), m_Configuration,
                provider) as T;
        }
    }
}
