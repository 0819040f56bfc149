/*
 * Reads macOS machine identifiers by running ioreg for the IOPlatformExpertDevice entry and
 * pulling quoted properties out of its text output. The constructor only sets up a lazy read, so
 * the process starts on the first binding asked for, and the serial number and the UUID both come
 * from that one cached output. If the process cannot be run, the error is logged and the cached
 * output is null, so every later property lookup returns null.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.MacOS;

namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// macOS bindings: 1 = the platform serial number, 2 = empty (no disk serial is used), 5 = the
    /// platform UUID, all read from the I/O registry (ioreg). Binding 4 does not exist here.
    /// </summary>
    public class OSXLegacyMachineBindings : ILegacyMachineBindings
    {
        readonly IMacOsCoreWlanService m_CoreWlanService;
        readonly ILogger<OSXLegacyMachineBindings> m_Logger;
        readonly Lazy<string> m_PlatformExpertDevice;

        public OSXLegacyMachineBindings(IMacOsCoreWlanService coreWlanService, ILogger<OSXLegacyMachineBindings> logger)
        {
            m_CoreWlanService = coreWlanService;
            m_Logger = logger;
            m_PlatformExpertDevice = new Lazy<string>(ReadPlatformExpertDevice);
        }

        public string MachineBinding1 => ReadProperty("IOPlatformSerialNumber");

        public string MachineBinding2 => string.Empty;

        public string MachineBinding4 => null;

        public string MachineBinding5 => ReadProperty("IOPlatformUUID");

        public IEnumerable<string> MacAddresses => CommonUtils.GetMacAddresses();

        string ReadProperty(string name)
        {
            // Matches text such as "IOPlatformUUID" = "value" and captures what lies between the
            // value's quotes, with Regex.Escape keeping the name literal; a null output is matched
            // as empty text, so the lookup returns null instead of throwing.
            var match = Regex.Match(m_PlatformExpertDevice.Value ?? string.Empty, "\"" + Regex.Escape(name) + "\"\\s*=\\s*\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        string ReadPlatformExpertDevice()
        {
            try
            {
                // -c selects objects of the IOPlatformExpertDevice class, and -r with -d1 keeps
                // the dump to that object's own properties.
                var startInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(startInfo);
                // The whole output is read before WaitForExit so that the child never blocks on a
                // full stdout pipe while the parent waits for it to exit.
                var output = process!.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            catch (Exception exception)
            {
                m_Logger.LogError(exception, "Unable to read the platform identifiers: {Message}", exception.Message);
                return null;
            }
        }
    }
}
