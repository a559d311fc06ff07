/*
 * Implements IUnixDiskAccess on top of the Unix filesystem helpers for protection bits and
 * symbolic links. Most methods forward directly. Moving a symlink is done as a copy of its target
 * to the new path, followed by deletion of the old link and an attempt to restore the original
 * access and write times.
 */
using Codice.Utils.Unix;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal class NetUnixDiskAccess : IUnixDiskAccess
    {
        public int GetItemFSProtection(string path, bool bDir)
        {
            return Codice.Utils.Unix.UnixFileSystem.GetProtection(path);
        }

        public void SetItemFSProtection(string path, bool bDir, int protection)
        {
            // Symlinks are left untouched when a file's protection is set, so the mode is never
            // applied through the link.
            if (!bDir && Codice.Utils.Unix.UnixFileSystem.IsSymbolicLink(path))
            {
                return;
            }

            Codice.Utils.Unix.UnixFileSystem.SetProtection(path, protection);
        }

        public System.DateTime GetSymlinkLastWriteTimeUtc(string path)
        {
            return Codice.Utils.Unix.UnixFileSystem.GetLastWriteTimeUtc(path);
        }

        public void DeleteSymlink(string path)
        {
            Codice.Utils.Unix.UnixFileSystem.Delete(path);
        }

        public bool IsSymlinkOnDisk(string path)
        {
            return Codice.Utils.Unix.UnixFileSystem.Exists(path);
        }

        public void MoveSymlinkOnDisk(string oldPath, string newPath)
        {
            // The entry is read before anything changes because its timestamps must be put back
            // once the link has been recreated.
            if (!Codice.Utils.Unix.UnixFileSystem.TryGetEntry(oldPath, out UnixEntry entry))
            {
                throw new System.ArgumentException(string.Format("'{0}' does not exist", oldPath));
            }

            string target = Codice.Utils.Unix.UnixFileSystem.GetSymbolicLinkTarget(oldPath);
            if (target == null)
            {
                throw new System.IO.IOException(string.Format("Unable to read the symbolic link target of '{0}'", oldPath));
            }

            // The new link is created before the old one is deleted, so if creation throws, the
            // original link is still there.
            Codice.Utils.Unix.UnixFileSystem.CreateSymbolicLink(newPath, target);
            Codice.Utils.Unix.UnixFileSystem.Delete(oldPath);
            RestoreTimestamps(newPath, entry.LastAccessTimeSeconds, entry.LastWriteTimeSeconds);
        }

        public void UpdateSymlink(string path, string newTarget)
        {
            // An existing entry at the path is deleted first so that the new link can be created
            // under the same name.
            if (Codice.Utils.Unix.UnixFileSystem.Exists(path))
            {
                Codice.Utils.Unix.UnixFileSystem.Delete(path);
            }

            Codice.Utils.Unix.UnixFileSystem.CreateSymbolicLink(path, newTarget);
        }

        public System.DateTime GetSymlinkLastWriteTime(string path)
        {
            return Codice.Utils.Unix.UnixFileSystem.GetLastWriteTimeUtc(path).ToLocalTime();
        }

        static void RestoreTimestamps(
            string path,
            long accessTimeSeconds,
            long writeTimeSeconds)
        {
            // Failing to restore the times only logs a warning. The move itself has already
            // completed.
            if (Codice.Utils.Unix.UnixFileSystem.TrySetSymbolicLinkTimes(
                path,
                accessTimeSeconds,
                writeTimeSeconds,
                out string error))
            {
                return;
            }

            mLog.WarnFormat("Unable to restore the timestamps of the moved symlink '{0}': {1}", path, error);
        }

        static readonly ILog mLog = LogManager.GetLogger("NetUnixDiskAccess");
    }
}
