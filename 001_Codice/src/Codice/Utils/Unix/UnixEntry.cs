using System;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// An entry of a directory as Unix sees it: a symbolic link is reported as such, not as
    /// the file or directory it points at. Mode holds the permission bits (st_mode & 07777).
    /// </summary>
    public class UnixEntry
    {
        public string Name { get; }
        public string FullPath { get; }
        public bool IsDirectory { get; }
        public bool IsSymbolicLink { get; }
        public int Mode { get; }
        public long Size { get; }
        public DateTime LastWriteTimeUtc { get; }

        public UnixEntry(
            string name,
            string fullPath,
            bool bIsDirectory,
            bool bIsSymbolicLink,
            int mode,
            long size,
            DateTime lastWriteTimeUtc)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = bIsDirectory;
            IsSymbolicLink = bIsSymbolicLink;
            Mode = mode;
            Size = size;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }
    }
}
