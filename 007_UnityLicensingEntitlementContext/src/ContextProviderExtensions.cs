using System.Collections.Concurrent;
using Unity.Licensing.Client;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Helpers shared by every user of an <see cref="IContextProvider"/>.
    /// </summary>
    public static class ContextProviderExtensions
    {
        /// <summary>
        /// Keys that describe the machine rather than identify the user or the machine.
        /// </summary>
        static readonly HashSet<string> k_SystemInformationKeys = new()
        {
            "DeviceName",
            "DeviceModel",
            "PhysicalMemoryMB",
            "SystemLanguageISO",
            "ProcessorCount",
            "ProcessorType",
            "OperatingSystem",
            "OperatingSystemNumeric"
        };

        /// <summary>
        /// Every key of the context with its value (null when the value is not available).
        /// </summary>
        public static IDictionary<string, string> Dump(this IContextProvider context)
        {
            var result = new Dictionary<string, string>();
            foreach (var key in context.Keys)
            {
                result[key] = context.GetValue(key);
            }

            return result;
        }

        public static string GetValue(this IContextProvider context, string key)
        {
            return context.TryGetValue(key, out var value) ? value : null;
        }

        public static string GetValueOrNull(this IContextProvider context, string key)
        {
            return context?.GetValue(key);
        }

        /// <summary>
        /// The machine id sent in ULF requests; same value as <see cref="MachineIdGenerator"/>.
        /// </summary>
        public static string GetMachineId(this IContextProvider context, IRuntimeInfo runtimeInfo)
        {
            return new MachineIdGenerator(runtimeInfo ?? PlatformHelper.RuntimeInfo, () => context).ComputeMachineId();
        }

        /// <summary>
        /// Second machine id variant (Windows 10 and later): all four legacy bindings, including
        /// the MAC address binding.
        /// </summary>
        public static string GetMachineId2(this IContextProvider context)
        {
            var machineId = context.GetValue("Legacy.MachineBinding1")
                            + context.GetValue("Legacy.MachineBinding2")
                            + context.GetValue("Legacy.MachineBinding4")
                            + context.GetValue("Legacy.MachineBinding5");
            return Convert.ToBase64String(CommonUtils.ComputeSHA1Hash(machineId));
        }

        /// <summary>
        /// The context sent with floating lease calls: the identifying keys that have a value,
        /// without the descriptive system information.
        /// </summary>
        public static IDictionary<string, string> GetContextForFloatingLicense(this IContextProvider context)
        {
            return context.Dump()
                .Where(pair => !k_SystemInformationKeys.Contains(pair.Key) && pair.Value != null)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Wraps the provider so that each value is computed once.
        /// </summary>
        public static IContextProvider WithCaching(this IContextProvider context)
        {
            return new CachingContextProvider(context);
        }

        class CachingContextProvider : IContextProvider
        {
            readonly IContextProvider m_Inner;
            readonly Lazy<IReadOnlyList<string>> m_Keys;
            readonly ConcurrentDictionary<string, (bool Found, string Value)> m_Values = new();

            public CachingContextProvider(IContextProvider inner)
            {
                m_Inner = inner;
                m_Keys = new Lazy<IReadOnlyList<string>>(() => inner.Keys.ToList());
            }

            public IEnumerable<string> Keys => m_Keys.Value;

            public Guid ContextId => m_Inner.ContextId;

            public bool TryGetValue(string key, out string value)
            {
                var entry = m_Values.GetOrAdd(key, k =>
                {
                    var found = m_Inner.TryGetValue(k, out var innerValue);
                    return (found, innerValue);
                });
                value = entry.Value;
                return entry.Found;
            }
        }
    }
}
