/*
 * Answers operating system questions for the running process, behind an interface that the
 * permission helper factory takes as a parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace Unity.Licensing.Platform
{
    public interface IRuntimeInfo
    {
        bool IsWindows { get; }
        bool IsOSX { get; }
        bool IsLinux { get; }
        bool IsWindows10OrGreater { get; }
        string OSVersion { get; }
    }

    /// <summary>
    /// The operating system the process runs on.
    /// </summary>
    public class RuntimeInfo : IRuntimeInfo
    {
        public bool IsWindows => OperatingSystem.IsWindows();
        public bool IsOSX => OperatingSystem.IsMacOS();
        public bool IsLinux => OperatingSystem.IsLinux();
        /// <summary>
        /// Always false off Windows. OSVersion below is the descriptive text, not a number.
        /// </summary>
        public bool IsWindows10OrGreater => OperatingSystem.IsWindowsVersionAtLeast(10);
        public string OSVersion => RuntimeInformation.OSDescription;
    }
}
