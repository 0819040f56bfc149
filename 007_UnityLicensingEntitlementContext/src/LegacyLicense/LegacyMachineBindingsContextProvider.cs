/*
 * Exposes the legacy machine bindings and the network adapters' MAC addresses as context keys. All
 * values are read together, once, the first time any key is asked for, and kept for the life of
 * the object. Without a bindings source, only the MAC address key is offered, filled from the
 * common helper.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// Publishes the legacy machine bindings (Legacy.MachineBinding1/2/4/5) and the adapters' MAC
    /// addresses (Context.MacAddresses). Values are read once, on first use.
    /// </summary>
    public class LegacyMachineBindingsContextProvider : IContextProvider
    {
        public const string MachineBinding1Key = "Legacy.MachineBinding1";
        public const string MachineBinding2Key = "Legacy.MachineBinding2";
        public const string MachineBinding4Key = "Legacy.MachineBinding4";
        public const string MachineBinding5Key = "Legacy.MachineBinding5";
        public const string MacAddressesKey = "Context.MacAddresses";

        readonly ILegacyMachineBindings? m_Bindings;
        readonly ILogger<LegacyMachineBindingsContextProvider> m_Logger;
        readonly Lazy<IReadOnlyDictionary<string, string>> m_Values;

        public LegacyMachineBindingsContextProvider(ILegacyMachineBindings? bindings, ILogger<LegacyMachineBindingsContextProvider> logger)
        {
            m_Bindings = bindings;
            m_Logger = logger;
            // Lazy's default mode runs ReadValues at most once across threads and keeps a thrown
            // exception. After one failure, every later lookup rethrows the same
            // ContextProviderException.
            m_Values = new Lazy<IReadOnlyDictionary<string, string>>(ReadValues);
        }

        public IEnumerable<string> Keys => m_Bindings == null
            ? new[] { MacAddressesKey }
            : new[] { MachineBinding1Key, MachineBinding2Key, MachineBinding4Key, MachineBinding5Key, MacAddressesKey };

        public Guid ContextId { get; } = Guid.NewGuid();

        public bool TryGetValue(string key, out string value)
        {
            // A key not in the dictionary returns false with a null value. A binding that is null
            // on this machine returns true with null.
            return m_Values.Value.TryGetValue(key, out value);
        }

        IReadOnlyDictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>();
            try
            {
                if (m_Bindings == null)
                {
                    m_Logger.LogWarning("Legacy machine bindings are not supported on the current platform");
                    // Addresses are joined with commas: two adapters give "a,b", and no adapters
                    // give an empty string.
                    values[MacAddressesKey] = string.Join(",", CommonUtils.GetMacAddresses());
                    return values;
                }

                values[MachineBinding1Key] = m_Bindings.MachineBinding1;
                values[MachineBinding2Key] = m_Bindings.MachineBinding2;
                values[MachineBinding4Key] = m_Bindings.MachineBinding4;
                values[MachineBinding5Key] = m_Bindings.MachineBinding5;
                // A null address list becomes an empty string rather than failing.
                values[MacAddressesKey] = string.Join(",", m_Bindings.MacAddresses ?? Enumerable.Empty<string>());
            }
            catch (Exception exception)
            {
                throw new ContextProviderException("Unable to read the legacy machine bindings: " + exception.Message, exception);
            }

            return values;
        }
    }
}
