using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// Linux bindings: 1 = the system's machine id, 2 = the board serial when readable, 5 = the
    /// first adapter's MAC address. Binding 4 (Windows product id) does not exist here.
    /// </summary>
    public class LinuxLegacyMachineBindings : ILegacyMachineBindings
    {
        static readonly string[] k_MachineIdPaths = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
        const string k_BoardSerialPath = "/sys/class/dmi/id/board_serial";

        public string MachineBinding1 => k_MachineIdPaths.Select(ReadFirstLine).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

        public string MachineBinding2 => ReadFirstLine(k_BoardSerialPath)?.Trim() ?? string.Empty;

        public string MachineBinding4 => null;

        public string MachineBinding5 => MacAddresses.FirstOrDefault();

        public IEnumerable<string> MacAddresses => CommonUtils.GetMacAddresses();

        static string ReadFirstLine(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
            }
            catch (Exception)
            {
                // e.g. the board serial is readable by root only.
                return null;
            }
        }
    }
}
