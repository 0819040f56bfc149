using System;
using System.Diagnostics;

namespace Unity.Licensing.Platform.ElevatedPrivilege
{
    /// <summary>
    /// macOS operations that need administrator rights; the system asks the user for them.
    /// </summary>
    public static class OsxNativeBindings
    {
        /// <summary>
        /// Returned when the user cancels the administrator prompt (AppleScript error -128).
        /// </summary>
        public const int UserCancelledErrorCode = -128;

        /// <summary>
        /// The script gets the path as its argument, so the path needs no escaping.
        /// </summary>
        const string k_CreateDirectoryScript =
            "on run argv\n" +
            "do shell script \"mkdir -p \" & quoted form of (item 1 of argv) & \" && chmod a+rwx \" & quoted form of (item 1 of argv) with administrator privileges\n" +
            "end run";

        /// <summary>
        /// Creates the license directory with rights for every user, after asking for administrator
        /// rights. Returns 0 on success, <see cref="UserCancelledErrorCode"/> when the user cancels
        /// the request, else the exit code of the elevated run.
        /// </summary>
        public static int CreateLicenseDirectory(string path)
        {
            var startInfo = new ProcessStartInfo("/usr/bin/osascript")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add("-e");
            startInfo.ArgumentList.Add(k_CreateDirectoryScript);
            startInfo.ArgumentList.Add(path);

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return -1;
            }

            process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0 && error.Contains("(" + UserCancelledErrorCode + ")"))
            {
                return UserCancelledErrorCode;
            }

            return process.ExitCode;
        }
    }
}
