/*
 * Serves a fixed set of system-information context keys, each backed by its own lazy value. When a
 * key is first read, the shared lazy ISystemInfo is fetched from the native provider, once for all
 * keys, and the key's native accessor is tried. On an exception, or when no native info could be
 * had, a managed fallback computes the value instead, and on Linux that fallback reads /sys and
 * /proc files. Each value is cached after its first read, so later reads return the same text,
 * which is null when both paths threw.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.SystemInfo
{
    /// <summary>
    /// Publishes the <see cref="ISystemInfo"/> values as context keys (integers as text). Each value
    /// is read once from the native bindings; when they cannot be called (library missing, unknown
    /// system) the value .NET gives for this machine is used instead.
    /// </summary>
    public class SystemInformationContextProvider : IContextProvider
    {
        readonly IRuntimeInfo m_RuntimeInfo;
        readonly Lazy<ISystemInfo> m_SystemInfo;
        readonly Dictionary<string, Lazy<string>> m_Values;

        public SystemInformationContextProvider(IRuntimeInfo runtimeInfo)
        {
            m_RuntimeInfo = runtimeInfo ?? PlatformHelper.RuntimeInfo;
            // A failure to load the native provider is stored as null, so every key goes straight
            // to its fallback instead of retrying the native call.
            m_SystemInfo = new Lazy<ISystemInfo>(() =>
            {
                try
                {
                    return SystemInfoProvider.GetSystemInfo();
                }
                catch (Exception)
                {
                    return null;
                }
            });

            // The keys are the ISystemInfo property names, and numbers are formatted with the
            // invariant culture so that their text does not depend on the current culture.
            m_Values = new Dictionary<string, Lazy<string>>
            {
                { nameof(ISystemInfo.DeviceName), Read(s => s.DeviceName, () => Environment.MachineName) },
                { nameof(ISystemInfo.DeviceModel), Read(s => s.DeviceModel, GetDeviceModel) },
                { nameof(ISystemInfo.PhysicalMemoryMB), Read(s => s.PhysicalMemoryMB.ToString(CultureInfo.InvariantCulture), GetPhysicalMemoryMB) },
                { nameof(ISystemInfo.SystemLanguageISO), Read(s => s.SystemLanguageISO, () => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) },
                { nameof(ISystemInfo.ProcessorCount), Read(s => s.ProcessorCount.ToString(CultureInfo.InvariantCulture), () => Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)) },
                { nameof(ISystemInfo.ProcessorType), Read(s => s.ProcessorType, GetProcessorType) },
                { nameof(ISystemInfo.OperatingSystem), Read(s => s.OperatingSystem, () => RuntimeInformation.OSDescription) },
                { nameof(ISystemInfo.OperatingSystemNumeric), Read(s => s.OperatingSystemNumeric.ToString(CultureInfo.InvariantCulture), GetOperatingSystemNumeric) },
            };
        }

        public IEnumerable<string> Keys => m_Values.Keys;

        public Guid ContextId { get; } = Guid.NewGuid();

        public bool TryGetValue(string key, out string value)
        {
            // The key is checked for null first because Dictionary.TryGetValue throws on a null
            // key; an unknown key gives false with a null value.
            if (key != null && m_Values.TryGetValue(key, out var lazy))
            {
                value = lazy.Value;
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// A native result is returned as it is, even when null or empty; only an exception from
        /// the native accessor moves on to the fallback.
        /// </summary>
        Lazy<string> Read(Func<ISystemInfo, string> native, Func<string> fallback)
        {
            return new Lazy<string>(() =>
            {
                var systemInfo = m_SystemInfo.Value;
                if (systemInfo != null)
                {
                    try
                    {
                        return native(systemInfo);
                    }
                    catch (Exception)
                    {
                        // Native bindings unavailable (DllNotFoundException, EntryPointNotFoundException...).
                    }
                }

                try
                {
                    return fallback();
                }
                catch (Exception)
                {
                    // When the fallback also throws, null is what the Lazy caches, so the key
                    // stays null for this instance's lifetime.
                    return null;
                }
            });
        }

        string GetDeviceModel()
        {
            if (m_RuntimeInfo.IsLinux)
            {
                var productName = ReadFirstLine("/sys/class/dmi/id/product_name");
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName.Trim();
                }
            }

            // Off Linux, or when product_name is missing or blank, the OS architecture name (for
            // example "X64") is used instead.
            return RuntimeInformation.OSArchitecture.ToString();
        }

        string GetPhysicalMemoryMB()
        {
            if (m_RuntimeInfo.IsLinux && File.Exists("/proc/meminfo"))
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (!line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A line such as "MemTotal:   16318480 kB" splits into "MemTotal:", "16318480"
                    // and "kB", and 16318480 / 1024 gives 15936 MB by integer division.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kiloBytes))
                    {
                        return (kiloBytes / 1024).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }

            // Used when the /proc/meminfo read yields nothing: for example, 17179869184 bytes /
            // 1048576 gives "16384".
            var totalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            return (totalBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture);
        }

        string GetProcessorType()
        {
            if (m_RuntimeInfo.IsLinux && File.Exists("/proc/cpuinfo"))
            {
                // Only the first "model name" line is used, and the text after its first colon,
                // trimmed, is returned.
                var modelName = File.ReadLines("/proc/cpuinfo")
                    .FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal));
                var separator = modelName?.IndexOf(':') ?? -1;
                if (separator >= 0)
                {
                    return modelName.Substring(separator + 1).Trim();
                }
            }

            return RuntimeInformation.ProcessArchitecture.ToString();
        }

        static string GetOperatingSystemNumeric()
        {
            var version = Environment.OSVersion.Version;
            // Packs the version as major * 100 + minor: 10.0 gives "1000", and 6.1 gives "601".
            return (version.Major * 100 + version.Minor).ToString(CultureInfo.InvariantCulture);
        }

        static string ReadFirstLine(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
