using System;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Unity.Licensing.Platform.MacOS
{
    public interface IMacOsCoreWlanService
    {
        /// <summary>
        /// Hardware (MAC) address of the Wi-Fi interface as aa:bb:cc:dd:ee:ff, or null when the
        /// machine has none.
        /// </summary>
        string GetWifiHardwareAddress();
    }

    [SupportedOSPlatform("MacOS")]
    public class MacOsCoreWlanService : IMacOsCoreWlanService
    {
        const string k_NetworkSetupPath = "/usr/sbin/networksetup";

        public string GetWifiHardwareAddress()
        {
            var startInfo = new ProcessStartInfo(k_NetworkSetupPath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add("-listallhardwareports");

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }

            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return ParseWifiHardwareAddress(output);
        }

        /// <summary>
        /// The listing has blocks of "Hardware Port: ...", "Device: ...", "Ethernet Address: ...";
        /// the Wi-Fi port is named "Wi-Fi" (older systems: "AirPort").
        /// </summary>
        internal static string ParseWifiHardwareAddress(string listing)
        {
            var inWifiBlock = false;
            foreach (var rawLine in listing.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("Hardware Port:", StringComparison.Ordinal))
                {
                    var port = line.Substring("Hardware Port:".Length).Trim();
                    inWifiBlock = port == "Wi-Fi" || port == "AirPort";
                }
                else if (inWifiBlock && line.StartsWith("Ethernet Address:", StringComparison.Ordinal))
                {
                    var address = line.Substring("Ethernet Address:".Length).Trim();
                    return address.Length == 0 || address == "N/A" ? null : address.ToLowerInvariant();
                }
            }

            return null;
        }
    }
}
