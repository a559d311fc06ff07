/*
 * Returns the bytes available to the current user on the drive holding a directory, resolving
 * relative paths first.
 */
using System.IO;

namespace DatalayerFs.DiskFreeSpace
{
    internal static class DiskFreeSpaceChecker
    {
        internal static ulong GetDiskFreeSpace(string dirPath)
        {
            dirPath = Path.GetFullPath(dirPath);

            DriveInfo driveInfo = new DriveInfo(dirPath);
            
            return (ulong)driveInfo.AvailableFreeSpace;
        }
    }
}
