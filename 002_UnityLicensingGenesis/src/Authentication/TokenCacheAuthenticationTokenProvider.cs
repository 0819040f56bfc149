/*
 * Reads the access token the editor handed over (AccessToken request) from the token cache on
 * every call, so a newer token is picked up at once. Clearing removes the refused token.
 */
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    internal class TokenCacheAuthenticationTokenProvider : IAuthenticationTokenProvider
    {
        private const string k_TokenCode = "GenesisAccessToken";

        private readonly TokenCacheManager m_TokenCacheManager;

        public TokenCacheAuthenticationTokenProvider(TokenCacheManager tokenCacheManager)
        {
            m_TokenCacheManager = tokenCacheManager;
        }

        public Task<Result<AuthenticationToken>> GetAuthToken()
        {
            if (!m_TokenCacheManager.TryGetToken(k_TokenCode, out var token))
            {
                return Task.FromResult(Result.Fail<AuthenticationToken>("No valid access token found in the token cache."));
            }

            return Task.FromResult<Result<AuthenticationToken>>(Result.Ok(token));
        }

        public void ClearAuthToken()
        {
            m_TokenCacheManager.RemoveToken(k_TokenCode);
        }
    }
}
