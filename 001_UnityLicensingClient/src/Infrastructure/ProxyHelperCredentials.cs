using System;
using System.Net;

namespace Unity.ProxyHelper
{
    /// <summary>
    /// Credentials for the web proxy: the user name and password written in the proxy address
    /// (http://user:password@host:port), from the address asked for or the proxy environment
    /// variables, else the default credentials of the logged-in user.
    /// </summary>
    public class ProxyHelperCredentials : ICredentials
    {
        static readonly string[] k_ProxyVariables = { "HTTPS_PROXY", "https_proxy", "HTTP_PROXY", "http_proxy", "ALL_PROXY", "all_proxy" };

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            var credential = FromUserInfo(uri);
            if (credential != null)
            {
                return credential;
            }

            foreach (var variable in k_ProxyVariables)
            {
                var proxyUri = ParseProxyAddress(Environment.GetEnvironmentVariable(variable));
                if (proxyUri == null || (uri != null && !string.Equals(proxyUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                credential = FromUserInfo(proxyUri);
                if (credential != null)
                {
                    return credential;
                }
            }

            return CredentialCache.DefaultNetworkCredentials;
        }

        static Uri ParseProxyAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Proxy variables are often written without a scheme (user:password@host:port).
            var address = value.Contains("://") ? value : "http://" + value;
            return Uri.TryCreate(address, UriKind.Absolute, out var proxyUri) ? proxyUri : null;
        }

        static NetworkCredential FromUserInfo(Uri uri)
        {
            if (uri == null || string.IsNullOrEmpty(uri.UserInfo))
            {
                return null;
            }

            var parts = uri.UserInfo.Split(':', 2);
            var userName = Uri.UnescapeDataString(parts[0]);
            var password = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;

            // A DOMAIN\user name carries its domain.
            var separator = userName.IndexOf('\\');
            return separator > 0
                ? new NetworkCredential(userName.Substring(separator + 1), password, userName.Substring(0, separator))
                : new NetworkCredential(userName, password);
        }
    }
}
