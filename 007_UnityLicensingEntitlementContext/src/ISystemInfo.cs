/*
 * Describes the read-only device, memory, language, processor and operating-system values that
 * each platform implementation supplies; no member has a setter, so callers only read them.
 */
namespace Unity.Licensing.EntitlementContext.SystemInfo
{
    /// <summary>
    /// Interface for system information.
    /// </summary>
    public interface ISystemInfo
    {
        public string DeviceName { get; }

        public string DeviceModel { get; }
        public int PhysicalMemoryMB { get; }
        public string SystemLanguageISO { get; }

        public int ProcessorCount { get; }
        public string ProcessorType { get; }

        public string OperatingSystem { get; }
        public int OperatingSystemNumeric { get; }
    }
}
