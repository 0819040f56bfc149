/*
 * Stores or clears the access token sent over IPC, keeping the token cache and the shared
 * HeaderHttpHandler token info in step. A non-empty value is cached with a lifetime counted in
 * seconds from now, and it is published to the header handler with its absolute expiry. An empty
 * or null value removes the cache entry and resets the header info to an empty token at the Unix
 * epoch. Each request that completes is answered with code 200.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Genesis;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class AccessTokenController : Controller<AccessTokenRequest>
    {
        private readonly TokenCacheManager m_TokenCacheManager;
        private readonly ILogger<AccessTokenController> m_Logger;
        /// <summary>
        /// Equals 356 days, or 30,758,400 seconds; it is used as the cached lifetime when the
        /// request carries no positive expiration.
        /// </summary>
        readonly int k_AccessTokenDefaultExpirationSeconds = (int)TimeSpan.FromDays(356).TotalSeconds;

        public AccessTokenController(ILogger<AccessTokenController> logger, TokenCacheManager tokenCacheManager)
        {
            m_TokenCacheManager = tokenCacheManager;
            m_Logger = logger;
        }

        /// <summary>
        /// Save the access token into the token cache.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override Response HandleRequest(AccessTokenRequest request, CancellationToken _)
        {
            var tokenCode = "GenesisAccessToken";

            if (string.IsNullOrEmpty(request.Value)) //Client has logged out
            {
                m_Logger.LogInformation("Access token is empty, user logged out");
                m_TokenCacheManager.RemoveToken(tokenCode);
                // Set EmptyTokenInfo explicitly, since HeaderHttpHandler can be referenced earlier than the orchestrator, making AccessTokenController dependent.
                HeaderHttpHandler.TokenInfo = (string.Empty, DateTime.UnixEpoch);
            }
            else
            {
                var token = new AuthenticationToken
                {
                    AccessToken = request.Value,
                    ExpiresIn = CalculateAccessTokenExpirationSecondsFromNow(request.Expiration)
                };
                m_Logger.LogInformation("Got access token (expires in {token.ExpiresIn} seconds)", token.ExpiresIn);
                m_TokenCacheManager.AddOrUpdateToken(tokenCode, token);
                // Expiration is read as seconds since the Unix epoch, so the header handler gets
                // an absolute UTC time while the cache entry above gets a relative lifetime.
                HeaderHttpHandler.TokenInfo = (request.Value, DateTime.UnixEpoch.AddSeconds(request.Expiration));
            }

            return new AccessTokenResponse{ResponseCode = 200};
        }

        /// <summary>
        /// Turns an absolute epoch-seconds expiry into seconds remaining from now, truncated to
        /// int; for example an expiry 3600 seconds past the current time returns about 3600, an
        /// expiry already passed returns a negative number, and zero or below returns the default
        /// lifetime.
        /// </summary>
        private int CalculateAccessTokenExpirationSecondsFromNow(double expiration)
        {
            if (expiration <= 0)
            {
                return k_AccessTokenDefaultExpirationSeconds;
            }

            //This number should be valid until 19 January 2038 (accessTokenExpiration itself will rollover in 2106)
            return (int)(DateTime.UnixEpoch.AddSeconds(expiration) - DateTime.UtcNow).TotalSeconds;
        }
    }
}
