/*
 * Filesystem abstraction for workspace items: existence checks, creating, moving and deleting,
 * private marking, protection bits, file size and content hashing.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public interface IDiskHandler
    {
        string MarkAsPrivate(string path);

        void MoveOnDisk(string oldPath, string newPath);

        bool FileExists(string path);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        void DeleteFile(string path);

        bool DeleteDirectoryIfEmtpy(string path);

        int GetItemFSProtection(string path, bool bDir);

        /// <summary>
        /// The protection value is an int, in the same form GetItemFSProtection returns, with a
        /// flag to force the item to stay writable.
        /// </summary>
        void SetItemFsProtection(
            string path, bool bDir, int fsProtection, bool bForceKeepWritable);

        long GetFileSize(string filename);

        HashInfo GetFileHashInfo(
            string filename, bool bIsVfs, HashAlgorithmType hashAlgorithmType);
    }
}
