using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    public interface IAuthenticationTokenProvider
    {
        /// <summary>
        /// A failed result means no token is available; the caller then sends no Authorization.
        /// </summary>
        Task<Result<AuthenticationToken>> GetAuthToken();

        /// <summary>
        /// Forgets the current token, after the service refused it.
        /// </summary>
        void ClearAuthToken();
    }
}
