/*
 * Always hands out the token it was given; there is nothing to renew, so clearing does nothing.
 */
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    internal class StaticAuthenticationTokenProvider : IAuthenticationTokenProvider
    {
        private readonly string m_Token;

        public StaticAuthenticationTokenProvider(string token)
        {
            m_Token = token;
        }

        public Task<Result<AuthenticationToken>> GetAuthToken()
        {
            if (string.IsNullOrEmpty(m_Token))
            {
                return Task.FromResult(Result.Fail<AuthenticationToken>("No access token provided."));
            }

            return Task.FromResult<Result<AuthenticationToken>>(Result.Ok(new AuthenticationToken { AccessToken = m_Token }));
        }

        public void ClearAuthToken()
        {
        }
    }
}
