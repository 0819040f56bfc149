/*
 * Signs in at the configured authentication URL with a user name and password (password grant,
 * with the configured client id and secret) and keeps the token until it expires or is cleared;
 * the next call after that signs in again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    internal class LoginAuthenticationTokenProvider : IAuthenticationTokenProvider
    {
        private readonly HttpClient m_HttpClient;
        private readonly IGenesisConfiguration m_Configuration;
        private readonly string m_Username;
        private readonly string m_Password;
        /// <summary>
        /// Serializes GetAuthToken so that concurrent callers trigger at most one sign-in. A caller
        /// that waits then receives the token the first caller stored.
        /// </summary>
        private readonly SemaphoreSlim m_Lock = new SemaphoreSlim(1, 1);
        private AuthenticationToken m_Token;
        /// <summary>
        /// Set only after a successful sign-in, as the moment the token was received plus ExpiresIn
        /// seconds.
        /// </summary>
        private DateTime m_TokenExpirationUtc;

        public LoginAuthenticationTokenProvider(HttpClient httpClient, IGenesisConfiguration configuration, string username, string password)
        {
            m_HttpClient = httpClient;
            m_Configuration = configuration;
            m_Username = username;
            m_Password = password;
        }

        public async Task<Result<AuthenticationToken>> GetAuthToken()
        {
            await m_Lock.WaitAsync();
            try
            {
                // A token without a lifetime (expires_in missing or 0) is kept until cleared.
                if (m_Token != null && (m_Token.ExpiresIn <= 0 || DateTime.UtcNow < m_TokenExpirationUtc))
                {
                    return Result.Ok(m_Token);
                }

                // Dropped before signing in, so a failed sign-in leaves no token and the next call
                // tries again.
                m_Token = null;
                var loginResult = await Login();
                if (loginResult.Success)
                {
                    m_Token = loginResult.Value;
                    // For example, ExpiresIn 3600 received at 10:00 UTC expires at 11:00 UTC. A
                    // zero or negative value gives an expiry that is already past, but the
                    // ExpiresIn check above keeps such a token anyway.
                    m_TokenExpirationUtc = DateTime.UtcNow.AddSeconds(m_Token.ExpiresIn);
                }

                return loginResult;
            }
            finally
            {
                m_Lock.Release();
            }
        }

        public void ClearAuthToken()
        {
            // Not taken under the lock. The next GetAuthToken finds no token and signs in again.
            m_Token = null;
        }

        private async Task<Result<AuthenticationToken>> Login()
        {
            // No request is sent without both credentials.
            if (string.IsNullOrEmpty(m_Username) || string.IsNullOrEmpty(m_Password))
            {
                return Result.Fail<AuthenticationToken>("Username and password are required to sign in.");
            }

            try
            {
                var form = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", m_Username },
                    { "password", m_Password }
                };
                // The client id and secret are added only when configured, so empty values are not
                // sent as blank form fields.
                if (!string.IsNullOrEmpty(m_Configuration.ClientId))
                {
                    form.Add("client_id", m_Configuration.ClientId);
                }
                if (!string.IsNullOrEmpty(m_Configuration.ClientSecret))
                {
                    form.Add("client_secret", m_Configuration.ClientSecret);
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(m_Configuration.AuthenticationUrl))
                {
                    Content = new FormUrlEncodedContent(form),
                    Headers = { Accept = { MediaTypeWithQualityHeaderValue.Parse("application/json") } }
                };
                using var response = await m_HttpClient.SendAsync(request);
                // The body is read before the status check so that the failure message can include
                // the server's answer.
                var contents = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // For example: "Sign-in failed [401 Unauthorized]: " followed by the response
                    // body.
                    return Result.Fail<AuthenticationToken>($"Sign-in failed [{(int)response.StatusCode} {response.ReasonPhrase}]: {contents}");
                }

                var token = JsonConvert.DeserializeObject<AuthenticationToken>(contents);
                // A body of "null" deserializes to null, and a token without an access token is
                // also refused.
                if (string.IsNullOrEmpty(token?.AccessToken))
                {
                    return Result.Fail<AuthenticationToken>("Sign-in answer holds no access token.");
                }

                return Result.Ok(token);
            }
            catch (Exception e)
            {
                // Any exception becomes a failed result, including a malformed AuthenticationUrl
                // rejected by the Uri constructor or a network error. The caller's finally still
                // releases the lock.
                return Result.Fail<AuthenticationToken>("Sign-in failed: " + e.Message);
            }
        }
    }
}
