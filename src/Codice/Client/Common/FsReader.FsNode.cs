/*
 * Immutable snapshot of one filesystem entry's attributes as read from a directory listing. The
 * shared Missing instance stands for an absent entry.
 */
using System;

namespace Codice.Client.Common
{
    public sealed class FsNode
    {
        /// <summary>
        /// Missing has an empty name, so IsMissing is true for any node whose name is null or
        /// empty. Its timestamp is taken once, when the type is initialized.
        /// </summary>
        public static readonly FsNode Missing = new FsNode(
            false, false, DateTime.UtcNow, string.Empty,
            0, 0, false);

        public readonly bool ReadOnly;
        public readonly bool IsDir;
        public readonly DateTime LastModifiedUtc;
        public readonly string Name;
        public readonly long Size;
        public readonly int Protection;
        public readonly bool IsSymlink;

        /// <summary>
        /// If true, it means the instance is not related to any filesystem/workspace node
        /// </summary>
        public bool IsMissing { get { return Name == null || Name == Missing.Name; } }

        public FsNode(
            bool bReadOnly,
            bool bIsDir,
            DateTime lastModifiedUtc,
            string name,
            long size,
            int protection,
            bool bIsSymlink)
        {
            ReadOnly = bReadOnly;
            IsDir = bIsDir;
            LastModifiedUtc = lastModifiedUtc;
            Name = name;
            Size = size;
            Protection = protection;
            IsSymlink = bIsSymlink;
        }
    }
}
