/*
 * Hands out the token providers of the licensing client: signing in with a user name and
 * password, a token given on the command line, or the token kept in the token cache.
 */
using System.Net.Http;

namespace Unity.Licensing.Genesis.Authentication
{
    public class AuthProviderFactory : IAuthProviderFactory
    {
        private const string k_HttpClientName = "AuthProvider";

        private readonly IHttpClientFactory m_HttpClientFactory;
        private readonly IGenesisConfiguration m_Configuration;
        private readonly TokenCacheManager m_TokenCacheManager;

        public AuthProviderFactory(IHttpClientFactory httpClientFactory, IGenesisConfiguration configuration, TokenCacheManager tokenCacheManager)
        {
            m_HttpClientFactory = httpClientFactory;
            m_Configuration = configuration;
            m_TokenCacheManager = tokenCacheManager;
        }

        public IAuthenticationTokenProvider CreateFromLogin(string username, string password)
        {
            return new LoginAuthenticationTokenProvider(m_HttpClientFactory.CreateClient(k_HttpClientName), m_Configuration, username, password);
        }

        public IAuthenticationTokenProvider CreateFromToken(string token)
        {
            return new StaticAuthenticationTokenProvider(token);
        }

        public IAuthenticationTokenProvider CreateFromTokenCacheManager()
        {
            return new TokenCacheAuthenticationTokenProvider(m_TokenCacheManager);
        }
    }
}
