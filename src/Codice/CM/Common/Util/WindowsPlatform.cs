using System;
using System.IO;
using System.Linq;

namespace Codice.CM.Common.Util
{
    /// <summary>
    /// Windows file system queries: the on-disk spelling of a path, and reparse points (mount
    /// points and symlinks) with their targets.
    /// </summary>
    public static class WindowsPlatform
    {
        /// <summary>
        /// Each existing component takes the case it has on disk; with preserveName the last one
        /// keeps the caller's spelling. Components that don't exist are kept as given.
        /// </summary>
        public static string GetRealPathOnDisk(string path, bool preserveName)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            string root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
                return path;

            string[] names = path.Substring(root.Length).Split(
                new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);

            string result = root;
            for (int i = 0; i < names.Length; i++)
            {
                bool bIsLast = i == names.Length - 1;
                string name = bIsLast && preserveName ? names[i] : GetNameOnDisk(result, names[i]);
                result = Path.Combine(result, name);
            }

            return result;
        }

        public static bool IsMountPointOrWindowsSymlink(string path)
        {
            FileSystemInfo info = GetInfo(path);

            if (info == null)
                return false;

            return (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// The target a symlink or mount point stands for; null when path is neither.
        /// </summary>
        public static string GetSubstitutionName(string path)
        {
            FileSystemInfo info = GetInfo(path);

            if (info == null)
                return null;

            return info.LinkTarget;
        }

        static string GetNameOnDisk(string parent, string name)
        {
            try
            {
                if (!Directory.Exists(parent))
                    return name;

                string found = Directory.EnumerateFileSystemEntries(parent)
                    .Select(Path.GetFileName)
                    .FirstOrDefault(entry =>
                        entry.Equals(name, StringComparison.OrdinalIgnoreCase));

                return found ?? name;
            }
            catch (Exception)
            {
                return name;
            }
        }

        static FileSystemInfo GetInfo(string path)
        {
            if (Directory.Exists(path))
                return new DirectoryInfo(path);

            FileInfo file = new FileInfo(path);
            if (file.Exists || file.LinkTarget != null)
                return file;

            return null;
        }
    }
}
