/*
 * Reads Linux device, memory, processor, language and operating-system details by forwarding each
 * ISystemInfo property to the same-named export of a native shared library. Nothing is cached, so
 * every property read is a fresh native call and may return a different value. The library is
 * loaded on the first such call. A missing file therefore throws DllNotFoundException at that read
 * rather than at construction, and a missing export throws EntryPointNotFoundException.
 */
using System.Runtime.InteropServices;

namespace Unity.Licensing.EntitlementContext.SystemInfo
{
    /// <summary>
    /// Implementation of ISystemInfo for Linux leveraging native bindings.
    /// </summary>
    public class SystemInfoLinux : ISystemInfo
    {
        /// <summary>
        /// The runtime resolves this bare file name through its native library search paths, and
        /// every import below depends on this one file.
        /// </summary>
        private const string k_BindingsPath = "libbindings.so";

        [DllImport(k_BindingsPath, EntryPoint = "GetOperatingSystem")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetOperatingSystem();

        [DllImport(k_BindingsPath, EntryPoint = "GetOperatingSystemNumeric")]
        private static extern int GetOperatingSystemNumeric();

        [DllImport(k_BindingsPath, EntryPoint = "GetProcessorCount")]
        private static extern int GetProcessorCount();

        [DllImport(k_BindingsPath, EntryPoint = "GetPhysicalMemoryMB")]
        private static extern int GetPhysicalMemoryMB();

        [DllImport(k_BindingsPath, EntryPoint = "GetDeviceName")]
        private static extern string GetDeviceName();

        [DllImport(k_BindingsPath, EntryPoint = "GetDeviceModel")]
        private static extern string GetDeviceModel();

        [DllImport(k_BindingsPath, EntryPoint = "GetProcessorType")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetProcessorType();

        [DllImport(k_BindingsPath, EntryPoint = "GetSystemLanguageISO")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetSystemLanguageISO();

        public string DeviceName   => GetDeviceName();
        public string DeviceModel  => GetDeviceModel();
        public int PhysicalMemoryMB => GetPhysicalMemoryMB();
        public string SystemLanguageISO => GetSystemLanguageISO();

        public int ProcessorCount       => GetProcessorCount();
        public string ProcessorType     => GetProcessorType();

        public string OperatingSystem   => GetOperatingSystem();
        public int OperatingSystemNumeric => GetOperatingSystemNumeric();
    }
}
