using System;
using System.IO;

namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// Source of the current UTC time, so time-based code can be driven from tests.
    /// </summary>
    public delegate DateTime GetCurrentUtcDateTime();

    public interface IFileSystem
    {
        static DateTime DefaultGetCurrentUtcDateTime() => DateTime.UtcNow;

        bool FileExists(string path);

        bool DirectoryExists(string path);

        void DeleteFile(string path);

        void CopyFile(string source, string destination, bool overwrite);

        /// <summary>
        /// Creates the missing folders on the way to the file.
        /// </summary>
        void EnsureDirectoryPathToFile(string filePath);

        DirectoryInfo CreateDirectory(string path);

        /// <summary>
        /// Creates the directory; with <paramref name="elevatedPermission"/> an implementation may
        /// create it with elevated rights where the platform supports it.
        /// </summary>
        DirectoryInfo DirectoryCreateDirectory(string path, bool elevatedPermission = false);
    }
}
