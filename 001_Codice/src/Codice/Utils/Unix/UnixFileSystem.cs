using System.Collections.Generic;
using System.IO;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Directory listing and symbolic links on Unix, without following the links.
    /// </summary>
    public static class UnixFileSystem
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path) || File.Exists(path) || IsSymbolicLink(path);
        }

        public static bool IsSymbolicLink(string path)
        {
            return new FileInfo(path).LinkTarget != null;
        }

        public static string GetSymbolicLinkTarget(string path)
        {
            return new FileInfo(path).LinkTarget;
        }

        public static List<UnixEntry> GetDirectoryEntries(string directory)
        {
            List<UnixEntry> result = new List<UnixEntry>();

            foreach (FileSystemInfo info in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                bool bIsSymbolicLink = info.LinkTarget != null;
                bool bIsDirectory = !bIsSymbolicLink && info is DirectoryInfo;

                result.Add(new UnixEntry(
                    info.Name,
                    info.FullName,
                    bIsDirectory,
                    bIsSymbolicLink,
                    (int)info.UnixFileMode,
                    bIsDirectory ? 0 : GetSize(info, bIsSymbolicLink),
                    info.LastWriteTimeUtc));
            }

            return result;
        }

        static long GetSize(FileSystemInfo info, bool bIsSymbolicLink)
        {
            // A link's size is the length of the path it holds, as lstat(2) gives it.
            if (bIsSymbolicLink)
                return info.LinkTarget.Length;

            return ((FileInfo)info).Length;
        }
    }
}
