/*
 * Adds a bearer Authorization header to each request passing through this delegating handler,
 * using the token held in a process-wide static tuple that other code sets through TokenInfo. The
 * expiration half of the tuple is stored but not read here.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services
{
    internal class HeaderHttpHandler : DelegatingHandler
    {
        /// <summary>
        /// For the HTTP client factory, which sets the inner handler itself.
        /// </summary>
        public HeaderHttpHandler()
        {
        }

        public HeaderHttpHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is read through the locked getter, so a concurrent update is seen either
            // wholly or not at all.
            request.Headers.Add("Authorization", $"Bearer {TokenInfo.token}");
            return await base.SendAsync(request, cancellationToken);
        }

        private static object s_Lock = new();
        private static (string token, DateTime expiration) s_TokenInfo = new(string.Empty, DateTime.UnixEpoch);

        public static (string token, DateTime expiration) TokenInfo
        {
            get
            {
                lock (s_Lock)
                {
                    return s_TokenInfo;
                }
            }
            set
            {
                lock (s_Lock)
                {
                    s_TokenInfo = value;
                }
            }
        }
    }
}
