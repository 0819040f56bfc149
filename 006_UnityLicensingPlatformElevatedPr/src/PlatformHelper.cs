using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Unity.Licensing.Platform
{
    public static class PlatformHelper
    {
        const string k_WindowsPipeDirectory = @"\\.\pipe\";
        // Prefix .NET gives to the socket file of a pipe that is named by a plain name on Unix.
        const string k_UnixPipePrefix = "CoreFxPipe_";

        public static IRuntimeInfo RuntimeInfo { get; } = new RuntimeInfo();

        public static bool IsWindows => RuntimeInfo.IsWindows;
        public static bool IsOSX => RuntimeInfo.IsOSX;
        public static bool IsWindows10OrGreater => RuntimeInfo.IsWindows10OrGreater;

        /// <summary>
        /// Where the pipe lives in the file system: \\.\pipe\name on Windows, the socket file in the
        /// temporary folder (TMPDIR) elsewhere.
        /// </summary>
        public static string GetPipeFullPath(string pipeName)
        {
            return IsWindows
                ? k_WindowsPipeDirectory + pipeName
                : Path.Combine(Path.GetTempPath(), k_UnixPipePrefix + pipeName);
        }

        /// <summary>
        /// Name to give to NamedPipeServerStream; on Unix the full socket path, so the server binds
        /// where <see cref="GetPipeFullPath"/> points.
        /// </summary>
        public static string GetServerPipePath(string pipeName)
        {
            return IsWindows ? pipeName : GetPipeFullPath(pipeName);
        }

        public static bool PipeIsAlreadyOpened(string pipeName)
        {
            var path = GetPipeFullPath(pipeName);
            if (IsWindows)
            {
                // Enumerating the pipe directory does not connect to the pipe, unlike opening it.
                return Directory.GetFiles(k_WindowsPipeDirectory)
                    .Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            }

            return File.Exists(path);
        }

        /// <summary>
        /// Operating system name and version for the User-Agent header.
        /// </summary>
        public static (string platformName, string platformVersion) GetPlatformNameAndVersion()
        {
            string platformName;
            if (RuntimeInfo.IsWindows)
            {
                platformName = "Windows";
            }
            else if (RuntimeInfo.IsOSX)
            {
                platformName = "macOS";
            }
            else if (RuntimeInfo.IsLinux)
            {
                platformName = "Linux";
            }
            else
            {
                platformName = RuntimeInformation.OSDescription;
            }

            return (platformName, Environment.OSVersion.Version.ToString());
        }

        public static class NativeMethods
        {
            /// <summary>
            /// POSIX access(2): 0 when the calling process has the asked rights (mode 2 = W_OK) on the path.
            /// </summary>
            [DllImport("libc", SetLastError = true)]
            public static extern int access(string path, int mode);
        }
    }
}
