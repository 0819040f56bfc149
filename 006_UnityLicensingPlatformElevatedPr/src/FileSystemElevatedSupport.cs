/*
 * Creates a directory, either through Directory.CreateDirectory or, when elevated permission is
 * requested on macOS, through a native call. After that call it waits up to two seconds for write
 * access, and turns each failure into an exception.
 */
using System;
using System.IO;
using System.Threading;

namespace Unity.Licensing.Platform.ElevatedPrivilege
{
    public class FileSystemElevatedSupport : FileSystem.FileSystem
    {
        public override DirectoryInfo DirectoryCreateDirectory(string path, bool elevatedPermission)
        {
            if (elevatedPermission)
            {
                // Elevated creation is only done on macOS; other platforms throw instead.
                if (!RuntimeInfo.IsOSX)
                {
                    throw new InvalidOperationException("CreateLicenseDirectory should be called only on OSX platform");
                }

                var result = OsxNativeBindings.CreateLicenseDirectory(path);
                // A nonzero result is reported as an IOException carrying the native error code.
                if (result == 0)
                {
                    // Polls write access on UnityCommonDirectory rather than on path, for at most
                    // 2000 ms.
                    if (!SpinWait.SpinUntil(
                            () =>
                            {
                                return PlatformHelper.NativeMethods.access(FileSystem.UnityPaths.UnityCommonDirectory, 2 /* W_OK */) == 0;
                            }, 2000))
                    {
                        throw new TimeoutException($"Permission on the directory: \"{path}\" cannot be set properly");
                    }

                    return new DirectoryInfo(path);
                }
                else
                {
                    throw new IOException(
                        $"Permission on the directory: \"{path}\" cannot be set properly, errorCode {result}");
                }

            }

            return Directory.CreateDirectory(path);
        }
    }
}
