/*
 * On Windows, turns a bare drive specifier such as "C:" into "C:\" so it names the drive root; all
 * other paths, and all paths on other platforms, come back unchanged.
 */
using System.IO;

namespace Codice.Client.Common
{
    public static class FixWindowsRootVolumePath
    {
        public static string Fix(string path)
        {
            if (Utils.PlatformIdentifier.IsWindows() &&
                path.Length == 2 && path[1] == ':')
            {
                return path + Path.DirectorySeparatorChar;
            }
            return path;
        }
    }
}
