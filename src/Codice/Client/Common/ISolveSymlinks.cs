/*
 * Tells whether a path is a symlink and returns its target as a string.
 */
namespace Codice.Client.Common
{
    public interface ISolveSymlinks
    {
        bool IsSymlink(string path);
        string GetSymlinkTarget(string path);
    }
}
