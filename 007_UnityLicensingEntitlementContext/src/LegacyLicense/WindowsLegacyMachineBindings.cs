using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// Windows bindings: 1 = the machine GUID, 2 = the processor identifier, 4 = the Windows
    /// product id, 5 = the first adapter's MAC address (read from the registry and the adapters).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsLegacyMachineBindings : ILegacyMachineBindings
    {
        public string MachineBinding1 => ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

        public string MachineBinding2 => ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier");

        public string MachineBinding4 => ReadRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId");

        public string MachineBinding5 => MacAddresses.FirstOrDefault();

        public IEnumerable<string> MacAddresses => CommonUtils.GetMacAddresses();

        /// <summary>
        /// Swaps every pair of characters ("abcd" becomes "badc"), the form in which older
        /// versions stored disk serials.
        /// </summary>
        public static string FlipAndCodeBytes(string value)
        {
            if (value == null)
            {
                return null;
            }

            var builder = new StringBuilder(value.Length);
            for (var i = 0; i + 1 < value.Length; i += 2)
            {
                builder.Append(value[i + 1]).Append(value[i]);
            }

            if (value.Length % 2 == 1)
            {
                builder.Append(value[value.Length - 1]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// True when an adapter of this machine has the address, written with or without ':'
        /// separators, in any case.
        /// </summary>
        public static bool MacAddressExists(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
            {
                return false;
            }

            var wanted = macAddress.Replace(":", string.Empty).Replace("-", string.Empty);
            return CommonUtils.GetMacAddresses()
                .Any(address => string.Equals(address.Replace(":", string.Empty), wanted, StringComparison.OrdinalIgnoreCase));
        }

        static string ReadRegistry(string subKey, string name)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey);
            return key?.GetValue(name)?.ToString();
        }
    }
}
