using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Unity.Licensing.Platform
{
    public static class CommonUtils
    {
        /// <summary>
        /// True for an absolute http or https URL.
        /// </summary>
        public static bool TryGetValidServiceUrl(string url, out Uri uri)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return true;
            }

            uri = null;
            return false;
        }

        /// <summary>
        /// SHA-1 of the UTF-8 bytes of the text.
        /// </summary>
        public static byte[] ComputeSHA1Hash(string text)
        {
            return SHA1.HashData(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Turns XML entities (&amp;lt; &amp;amp; &amp;#65; ...) back into their characters.
        /// </summary>
        public static string FormatXmlUnEscape(string text)
        {
            return text == null ? null : WebUtility.HtmlDecode(text);
        }

        /// <summary>
        /// Hardware addresses of the local network interfaces as colon-separated upper-case hex
        /// (AA:BB:CC:DD:EE:FF); loopback and empty addresses are skipped.
        /// </summary>
        public static IEnumerable<string> GetMacAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length > 0 && bytes.Any(b => b != 0))
                .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("X2"))))
                .Distinct()
                .ToList();
        }
    }
}
