/*
 * Reads the executing assembly's file version info once, lazily, and exposes its product and file
 * versions. It parses the product version into a ClientVersion, which backs the protocol
 * compatibility check and, with the platform name and version, the user-agent string.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Unity.Licensing.Ipc;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    public static class ClientConst
    {
        public const string NotificationsChannelSuffix = "-notifications";

        private static readonly Lazy<FileVersionInfo> k_ClientFileVersionInfo =
            new Lazy<FileVersionInfo>(() => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// A product version that cannot be parsed throws FormatException on first access to
        /// Version. The Lazy default mode caches that exception, so each later access rethrows it.
        /// </summary>
        private static readonly Lazy<ClientVersion> k_ClientVersion = new Lazy<ClientVersion>(() =>
        {
            var productVersion = k_ClientFileVersionInfo.Value.ProductVersion;
            if (ClientVersion.TryParse(productVersion, out var clientVersion))
                return clientVersion;
            throw new FormatException("Unable to read ProductVersion from: " + productVersion);
        });

        public static ClientVersion Version => k_ClientVersion.Value;

        /// <summary>
        ///     Check whether the client supports a given protocol version
        /// </summary>
        /// <param name="versionStr">protocol version string in format semver2 major.minor.patch (eg: 12.0.0)</param>
        /// <returns>true when the client supports the given protocol version</returns>
        public static bool IsProtocolVersionSupported(string versionStr)
        {
            // An unparseable string returns false without reading Version, so a bad input never
            // triggers the FormatException above.
            if (!ClientVersion.TryParse(versionStr, out var protocolVersion))
            {
                return false;
            }
           
            return protocolVersion.SemverCompatibleWith(Version);
        }

        public static string ProductVersion => k_ClientFileVersionInfo.Value.ProductVersion;
        public static string FileVersion => k_ClientFileVersionInfo.Value.FileVersion;
        public static string ProductName => Assembly.GetExecutingAssembly().GetName().Name;

        public static string GetUserAgent()
        {
            var (platformName, platformVersion) = PlatformHelper.GetPlatformNameAndVersion();
            // Produces "ProductName/ProductVersion (platformName; platformVersion)", with each
            // part filled from the properties above and PlatformHelper.
            return $"{ProductName}/{ProductVersion} ({platformName}; {platformVersion})";
        }
    }
}
