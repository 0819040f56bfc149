using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// Folders and files of the licensing client. Every path is read again from the environment on
    /// each call; on Linux they come from XDG_DATA_HOME / XDG_CONFIG_HOME, else from HOME.
    /// </summary>
    public static class UnityPaths
    {
        const string k_VendorFolder = "Unity";
        const string k_HubFolder = "UnityHub";
        const string k_UlfLicenseFileName = "Unity_lic.ulf";
        const string k_ConfigFolder = "config";
        const string k_ServicesConfigurationFileName = "services-config.json";

        /// <summary>
        /// Per-user folder (licenses/, config/, activation files).
        /// </summary>
        public static string UnityUserDirectory
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), k_VendorFolder);
                }

                if (OperatingSystem.IsMacOS())
                {
                    return Path.Combine(HomeDirectory, "Library", k_VendorFolder);
                }

                return Path.Combine(XdgDataHome, k_VendorFolder);
            }
        }

        /// <summary>
        /// Machine-wide folder (the ULF license, shared licenses/). Linux has no folder writable by
        /// every user, so there it is the user's data folder.
        /// </summary>
        public static string UnityCommonDirectory
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), k_VendorFolder);
                }

                if (OperatingSystem.IsMacOS())
                {
                    return Path.Combine("/Library", "Application Support", k_VendorFolder);
                }

                return Path.Combine(XdgDataHome, k_VendorFolder);
            }
        }

        /// <summary>
        /// Folder of the hub application, which holds the access-token file.
        /// </summary>
        public static string HubUserDirectory
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), k_HubFolder);
                }

                if (OperatingSystem.IsMacOS())
                {
                    return Path.Combine(HomeDirectory, "Library", "Application Support", k_HubFolder);
                }

                return Path.Combine(XdgConfigHome, k_HubFolder);
            }
        }

        public static string LogfileDirectory
        {
            get
            {
                if (OperatingSystem.IsMacOS())
                {
                    return Path.Combine(HomeDirectory, "Library", "Logs", k_VendorFolder);
                }

                return UnityUserDirectory;
            }
        }

        public static string UlfLicensePath => Path.Combine(UnityCommonDirectory, k_UlfLicenseFileName);

        public static string ServicesConfigurationFile => Path.Combine(UnityCommonDirectory, k_ConfigFolder, k_ServicesConfigurationFileName);

        /// <summary>
        /// Folders whose licenses/ subfolder holds license files: the user's, then the machine's.
        /// </summary>
        public static IEnumerable<string> LicensePaths => new[] { UnityUserDirectory, UnityCommonDirectory }.Distinct();

        /// <summary>
        /// Local copy of the remote services configuration of the given environment.
        /// </summary>
        public static string GetCachedRemoteServicesConfigurationFilePath(string environmentName)
        {
            return Path.Combine(UnityUserDirectory, k_ConfigFolder, $"services-config.{environmentName}.cache.json");
        }

        /// <summary>
        /// Name for a system-wide named mutex: characters a mutex name cannot hold on some OS
        /// (path separators) are replaced.
        /// </summary>
        public static string GetMutexPath(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToHashSet();
            var safeName = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return @"Global\" + safeName;
        }

        static string HomeDirectory
        {
            get
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                return string.IsNullOrEmpty(home) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : home;
            }
        }

        static string XdgDataHome => GetXdgDirectory("XDG_DATA_HOME", Path.Combine(HomeDirectory, ".local", "share"));

        static string XdgConfigHome => GetXdgDirectory("XDG_CONFIG_HOME", Path.Combine(HomeDirectory, ".config"));

        /// <summary>
        /// The XDG variable when it holds an absolute path (as the specification asks), else the default.
        /// </summary>
        static string GetXdgDirectory(string variable, string defaultPath)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return !string.IsNullOrEmpty(value) && Path.IsPathRooted(value) ? value : defaultPath;
        }
    }
}
