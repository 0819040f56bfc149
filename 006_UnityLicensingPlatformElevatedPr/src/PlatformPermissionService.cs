using System;
using System.Diagnostics;

namespace Unity.Licensing.Platform
{
    public interface IPlatformPermissionService
    {
        /// <summary>
        /// Gives a directory created with elevated rights back to the user who asked for the
        /// elevation. Returns the exit code of the tool, or null when nothing had to be run.
        /// </summary>
        int? DropDirectoryOwnership(string directoryPath);
    }

    public class PlatformPermissionService : IPlatformPermissionService
    {
        public int? DropDirectoryOwnership(string directoryPath)
        {
            // Only a Unix process raised to root through sudo creates folders the user cannot own;
            // sudo tells who the user was.
            if (OperatingSystem.IsWindows() || Environment.UserName != "root")
            {
                return null;
            }

            var uid = Environment.GetEnvironmentVariable("SUDO_UID");
            var gid = Environment.GetEnvironmentVariable("SUDO_GID");
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(gid))
            {
                return null;
            }

            var startInfo = new ProcessStartInfo("chown") { UseShellExecute = false };
            startInfo.ArgumentList.Add($"{uid}:{gid}");
            startInfo.ArgumentList.Add(directoryPath);

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }

            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
