using System.IO;

namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// Thin wrapper over System.IO.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        protected IRuntimeInfo RuntimeInfo { get; }

        public FileSystem()
            : this(PlatformHelper.RuntimeInfo)
        {
        }

        protected FileSystem(IRuntimeInfo runtimeInfo)
        {
            RuntimeInfo = runtimeInfo;
        }

        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void DeleteFile(string path) => File.Delete(path);

        public void CopyFile(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        public void EnsureDirectoryPathToFile(string filePath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                DirectoryCreateDirectory(directory);
            }
        }

        public DirectoryInfo CreateDirectory(string path) => DirectoryCreateDirectory(path);

        public virtual DirectoryInfo DirectoryCreateDirectory(string path, bool elevatedPermission = false)
        {
            return Directory.CreateDirectory(path);
        }
    }
}
