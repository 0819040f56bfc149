/*
 * Creates token providers that sign in with a user name and password, wrap a given token, or read
 * the token cache.
 */
namespace Unity.Licensing.Genesis.Authentication
{
    public interface IAuthProviderFactory
    {
        IAuthenticationTokenProvider CreateFromLogin(string username, string password);

        IAuthenticationTokenProvider CreateFromToken(string token);

        IAuthenticationTokenProvider CreateFromTokenCacheManager();
    }
}
