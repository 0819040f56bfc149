/*
 * Shared wire settings: text is UTF-8 and each message ends with one delimiter byte. It also holds
 * the protocol version this side offers and the set it accepts, compared by exact string, so
 * "1.10" or " 1.1" is rejected.
 */
using System.Collections.Generic;
using System.Text;

namespace Unity.Licensing.Client.Communication
{
    internal class IpcConst
    {
        public const string ProtocolVersion = "1.1";
        public const char MessageDelimiter = (char)12; // form feed, \f
        public static readonly Encoding ByteEncoding = Encoding.UTF8;

        private static readonly HashSet<string> s_SupportedVersions = new HashSet<string>
        {
            "1.0",
            "1.1"
        };

        public static IEnumerable<string> SupportedVersions => s_SupportedVersions;

        public static bool IsProtocolVersionSupported(string version) => s_SupportedVersions.Contains(version);
    }
}
