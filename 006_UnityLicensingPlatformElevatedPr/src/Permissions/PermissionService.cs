/*
 * Makes sure a file and its folder exist and can open both to every user, reporting the outcome as
 * a Result instead of throwing. Writability is tested first, walking up to the nearest existing
 * parent. That answer decides whether the work can be skipped and whether folder creation asks for
 * elevated rights. The folder is created before the file, and rights go on the folder before the
 * file. A cancelled macOS elevation prompt and common file system errors become failed results
 * with a logged warning.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.ElevatedPrivilege;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Platform.Permissions
{
    public interface IPermissionService
    {
        /// <summary>
        /// Creates the file and its folder if missing and applies the rights of the command.
        /// </summary>
        Result EnsureFileAndFolderExistWithPermission(string filePath, PermissionCommand command);
    }

    public class PermissionService : IPermissionService
    {
        internal const string UserCancelledError = "User cancelled elevated permission request";

        readonly IFileSystem m_FileSystem;
        readonly IPermissionHelperFactory m_HelperFactory;
        readonly ILogger<PermissionService> m_Logger;

        public PermissionService(IFileSystem fileSystem, IPermissionHelperFactory helperFactory, ILogger<PermissionService> logger)
        {
            m_FileSystem = fileSystem ?? new FileSystem.FileSystem();
            m_HelperFactory = helperFactory ?? new PermissionHelperFactory();
            m_Logger = logger;
        }

        public Result EnsureFileAndFolderExistWithPermission(string filePath, PermissionCommand command)
        {
            // GetFullPath makes a relative path absolute first, so a bare name such as "a.ulf"
            // still yields the current folder instead of an empty string.
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            var canWrite = CanWrite(filePath, directory);

            // Nothing to do when the file is there and writable and the caller asked not to
            // bother the user in that case.
            if (command.OnlyAskElevatedPrivilegeIfCannotWrite && canWrite && m_FileSystem.FileExists(filePath))
            {
                // This early exit skips the rights step too, so an existing writable file keeps
                // its current rights even when AllRightsForEveryone is set.
                return Result.Ok();
            }

            try
            {
                if (!m_FileSystem.DirectoryExists(directory))
                {
                    // Only where the file system supports it does this ask for elevated rights.
                    m_FileSystem.DirectoryCreateDirectory(directory, !canWrite);
                }

                if (!m_FileSystem.FileExists(filePath))
                {
                    // The FileExists guard matters because File.Create truncates an existing file;
                    // the empty block closes the new handle at once.
                    using (File.Create(filePath))
                    {
                    }
                }

                if (command.AllRightsForEveryone)
                {
                    var helper = m_HelperFactory.Create(command.RuntimeInfo);
                    helper.GrantAllRightsToEveryone(directory);
                    // If the folder step throws, the file is left without the new rights and the
                    // method returns a failure.
                    helper.GrantAllRightsToEveryone(filePath);
                }

                return Result.Ok();
            }
            catch (IOException e) when (e.Message.EndsWith("errorCode " + OsxNativeBindings.UserCancelledErrorCode))
            {
                m_Logger.LogWarning(e, "Elevated permission request cancelled for {FilePath}", filePath);
                return Result.Fail(UserCancelledError);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException)
            {
                m_Logger.LogWarning(e, "Unable to ensure {FilePath} exists with the requested permissions", filePath);
                // Exceptions of any other type propagate to the caller.
                return Result.Fail(e.Message);
            }
        }

        bool CanWrite(string filePath, string directory)
        {
            return CanWritePath(m_FileSystem.FileExists(filePath) ? filePath : directory);
        }

        /// <summary>
        /// A path that does not exist yet is writable when its nearest existing parent is.
        /// </summary>
        bool CanWritePath(string path)
        {
            // Example: for /a/b/c.ulf where only /a exists, the check climbs to /a. Reaching a
            // root that has no parent counts as writable.
            if (!m_FileSystem.FileExists(path) && !m_FileSystem.DirectoryExists(path))
            {
                var parent = Path.GetDirectoryName(path);
                return parent == null || CanWritePath(parent);
            }

            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // On Windows a folder that exists is reported writable without a test. A file
                    // must open for reading and writing, shared so that another open handle does
                    // not fail the test.
                    if (m_FileSystem.FileExists(path))
                    {
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                        }
                    }

                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return false;
                }
            }

            return PlatformHelper.NativeMethods.access(path, 2 /* W_OK */) == 0;
        }
    }
}
