using System;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.SystemInfo
{
    /// <summary>
    /// Provider class for system-specific implementations of ISystemInfo.
    /// </summary>
    public static class SystemInfoProvider
    {
        /// <summary>
        /// Gets the system-specific implementation of ISystemInfo.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown when not running on a supported system (Windows, Linux, or OSX).</exception>
        public static ISystemInfo GetSystemInfo()
        {
            if (PlatformHelper.RuntimeInfo.IsWindows)
                return new SystemInfoWindows();
            if (PlatformHelper.RuntimeInfo.IsLinux)
                return new SystemInfoLinux();
            if (PlatformHelper.RuntimeInfo.IsOSX)
                return new SystemInfoOSX();
            throw new NotSupportedException("Could not detect the operating system of the current user.");
        }
    }
}
