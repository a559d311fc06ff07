/*
 * Holds an immutable snapshot of one entry, as built by UnixFileSystem. The two seconds properties
 * turn the stored UTC times into Unix epoch seconds, the form that TrySetSymbolicLinkTimes takes.
 */
using System;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// One file system entry as lstat sees it: a symbolic link is described itself, not its
    /// target. Mode holds the permission bits.
    /// </summary>
    public class UnixEntry
    {
        public UnixEntry(
            string name,
            string fullPath,
            bool bIsDirectory,
            bool bIsSymbolicLink,
            int mode,
            long size,
            DateTime lastWriteTimeUtc,
            DateTime lastAccessTimeUtc)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = bIsDirectory;
            IsSymbolicLink = bIsSymbolicLink;
            Mode = mode;
            Size = size;
            LastWriteTimeUtc = lastWriteTimeUtc;
            LastAccessTimeUtc = lastAccessTimeUtc;
        }

        public string Name { get; }
        public string FullPath { get; }
        public bool IsDirectory { get; }
        public bool IsSymbolicLink { get; }
        public int Mode { get; }
        public long Size { get; }
        public DateTime LastWriteTimeUtc { get; }
        public DateTime LastAccessTimeUtc { get; }

        public long LastWriteTimeSeconds
        {
            // The DateTime should be of kind Utc, so the offset is zero. Sub-second parts are
            // dropped: 10.9 seconds after the epoch gives 10.
            get { return new DateTimeOffset(LastWriteTimeUtc).ToUnixTimeSeconds(); }
        }

        public long LastAccessTimeSeconds
        {
            get { return new DateTimeOffset(LastAccessTimeUtc).ToUnixTimeSeconds(); }
        }
    }
}
