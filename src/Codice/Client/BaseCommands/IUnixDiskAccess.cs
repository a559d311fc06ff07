/*
 * Unix-specific disk operations: reading and setting item protection bits, and handling symlinks
 * themselves through UTC and local timestamps, deletion, moves, target updates and detection.
 */
using System;

namespace Codice.Client.BaseCommands
{
    internal interface IUnixDiskAccess
    {
        int GetItemFSProtection(string path, bool bDir);

        void SetItemFSProtection(string path, bool bDir, int protection);

        DateTime GetSymlinkLastWriteTimeUtc(string path);

        void DeleteSymlink(string path);

        bool IsSymlinkOnDisk(string path);

        void MoveSymlinkOnDisk(string oldPath, string newPath);

        void UpdateSymlink(string path, string newTarget);

        DateTime GetSymlinkLastWriteTime(string path);
    }
}
