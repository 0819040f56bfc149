/*
 * Keeps access tokens by name, each with its absolute expiry, in a token cache file in the user's
 * licensing folder. The file is read again on every call and written on every change, so the
 * token an editor hands over (AccessToken request) reaches every client process of the same user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Genesis.Authentication
{
    public class TokenCacheManager
    {
        private const string k_TokenCacheFileName = "tokenCache.json";

        private readonly object m_Lock = new object();
        private readonly string m_FilePath;
        private Dictionary<string, CachedToken> m_Tokens = new Dictionary<string, CachedToken>();

        public TokenCacheManager()
            : this(Path.Combine(UnityPaths.UnityUserDirectory, k_TokenCacheFileName))
        {
        }

        internal TokenCacheManager(string filePath)
        {
            m_FilePath = filePath;
        }

        /// <summary>
        /// The token's ExpiresIn counts from now; the absolute expiry is what is kept.
        /// </summary>
        public void AddOrUpdateToken(string tokenCode, AuthenticationToken token)
        {
            lock (m_Lock)
            {
                Load();
                m_Tokens[tokenCode] = new CachedToken
                {
                    AccessToken = token.AccessToken,
                    ExpirationUtc = DateTime.UtcNow.AddSeconds(token.ExpiresIn)
                };
                Save();
            }
        }

        public void RemoveToken(string tokenCode)
        {
            lock (m_Lock)
            {
                Load();
                if (m_Tokens.Remove(tokenCode))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Only a token that has not expired yet is returned, with ExpiresIn counting from now.
        /// </summary>
        public bool TryGetToken(string tokenCode, out AuthenticationToken token)
        {
            lock (m_Lock)
            {
                Load();
                var now = DateTime.UtcNow;
                if (m_Tokens.TryGetValue(tokenCode, out var cachedToken) && cachedToken.ExpirationUtc > now)
                {
                    token = new AuthenticationToken
                    {
                        AccessToken = cachedToken.AccessToken,
                        ExpiresIn = (int)Math.Min(int.MaxValue, (cachedToken.ExpirationUtc - now).TotalSeconds)
                    };
                    return true;
                }

                token = null;
                return false;
            }
        }

        /// <summary>
        /// A missing file means no token; an unreadable one leaves the tokens known so far.
        /// </summary>
        private void Load()
        {
            try
            {
                m_Tokens = File.Exists(m_FilePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, CachedToken>>(File.ReadAllText(m_FilePath)) ?? new Dictionary<string, CachedToken>()
                    : new Dictionary<string, CachedToken>();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        /// <summary>
        /// A failed write keeps the change for this process.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_FilePath)!);
                File.WriteAllText(m_FilePath, JsonConvert.SerializeObject(m_Tokens, Formatting.Indented));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        internal class CachedToken
        {
            public string AccessToken { get; set; }

            public DateTime ExpirationUtc { get; set; }
        }
    }
}
