/*
 * Creates a web services client whose bearer token comes from a sign-in, a given token, or the
 * token cache.
 */
namespace Unity.Licensing.Genesis
{
    public interface IGenesisClientFactory
    {
        IGenesisClient CreateFromLogin(string username, string password);

        IGenesisClient CreateFromToken(string token);

        IGenesisClient CreateFromTokenCache();
    }
}
