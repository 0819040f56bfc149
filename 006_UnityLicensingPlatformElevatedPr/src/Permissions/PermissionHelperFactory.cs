/*
 * Sets read/write rights for everyone on a path, or full control for the Everyone group on
 * Windows, through a helper picked per operating system. A caller gets a helper from the factory
 * and calls it once per path. Each call touches only that path, never the contents of a folder.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Unity.Licensing.Platform.Permissions
{
    /// <summary>
    /// Sets rights on a single file or folder.
    /// </summary>
    public interface IPermissionHelper
    {
        void GrantAllRightsToEveryone(string path);
    }

    public interface IPermissionHelperFactory
    {
        IPermissionHelper Create(IRuntimeInfo runtimeInfo);
    }

    public class PermissionHelperFactory : IPermissionHelperFactory
    {
        public IPermissionHelper Create(IRuntimeInfo runtimeInfo)
        {
            // Any runtime that is not Windows, macOS and Linux included, gets the Unix helper.
            return runtimeInfo.IsWindows ? new WindowsPermissionHelper() : new UnixPermissionHelper();
        }
    }

    public class UnixPermissionHelper : IPermissionHelper
    {
        const UnixFileMode k_AllReadWrite =
            UnixFileMode.UserRead | UnixFileMode.UserWrite |
            UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
            UnixFileMode.OtherRead | UnixFileMode.OtherWrite;

        const UnixFileMode k_AllExecute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

        public void GrantAllRightsToEveryone(string path)
        {
            // Folders also need the execute (search) bit to be entered.
            var mode = Directory.Exists(path) ? k_AllReadWrite | k_AllExecute : k_AllReadWrite;
            // The mode replaces the existing one, so an execute bit already on a file is cleared.
            // A path that is not an existing folder is handled as a file.
            File.SetUnixFileMode(path, mode);
        }
    }

    public class WindowsPermissionHelper : IPermissionHelper
    {
        public void GrantAllRightsToEveryone(string path)
        {
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                var security = directory.GetAccessControl();
                // The rule is added to the current list without inheritance flags, so it covers
                // the folder itself but not files created inside it later.
                security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));
                directory.SetAccessControl(security);
            }
            else
            {
                var file = new FileInfo(path);
                var security = file.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));
                file.SetAccessControl(security);
            }
        }
    }
}
