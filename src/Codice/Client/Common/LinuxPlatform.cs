/*
 * Forwards symlink checks and target lookups to UnixFileSystem.
 */
using Codice.Utils.Unix;

namespace Codice.Client.Common
{
    public static class LinuxPlatform
    {
        public static bool IsSymlink(string path)
        {
            return UnixFileSystem.IsSymbolicLink(path);
        }

        internal static string GetUnixSymlinkTarget(string path)
        {
            return UnixFileSystem.GetSymbolicLinkTarget(path);
        }
    }
}
