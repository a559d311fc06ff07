/*
 * Reads directory child lists back from a memory-mapped data file in which each directory block is
 * a 4-byte child count followed by that many 11-byte child rows. Build takes a read pointer that
 * stays held until Dispose releases it, so the read methods must run between those two calls.
 * ReadDirectoryChildren returns raw rows. ReadDirectoryNodes turns rows into tree nodes plus name
 * offsets keyed by revision id. LocateChildRevIdByName scans one block for a name. The first two
 * add their elapsed time and row count to totals that LogTime reports.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Tree
{
    internal class ChildItemReader : IDisposable
    {
        internal static unsafe ChildItemReader Build(IMemoryMappedStorageFile file)
        {
            ChildItemReader reader = new ChildItemReader();
            reader.mDataFile = file;
            // The pointer addresses the start of the mapped file, so offsets given to the read
            // methods are absolute file offsets, checked against mReadableLength.
            reader.mDataPointer = file.AcquireReadPointer(out reader.mReadableLength);
            return reader;
        }

        ChildItemReader()
        {
        }

        public unsafe void Dispose()
        {
            // A null pointer means no read pointer is held, so there is nothing to release.
            if (mDataPointer == null)
                return;

            mDataFile.ReleaseReadPointer();
        }

        internal unsafe List<ChildItemRow> ReadDirectoryChildren(long offset)
        {
            int watch = Environment.TickCount;

            // Only the start of the block is checked: the offset must be greater than zero and
            // below the readable length.
            EnsureValidOffset(offset, mReadableLength);

            int childCount = *(int*)(mDataPointer + offset);

            offset = offset + 4; // count size

            List<ChildItemRow> children = new List<ChildItemRow>(childCount);

            if (childCount == 0)
                return children;

            for (int i = 0; i < childCount; i++)
            {
                // Each row is copied straight out of the mapping, and rows sit 11 bytes apart, the
                // same stride the writer uses. A block with 3 children therefore spans from
                // offset+4 to offset+37.
                children.Add(*(ChildItemRow*)(mDataPointer + offset));

                offset += 11;

                mCount++;
            }

            // TickCount is in milliseconds; the difference is added to a running total across
            // calls rather than logged here.
            mTotalTime += Environment.TickCount - watch;

            return children;
        }

        internal unsafe List<TreeNode> ReadDirectoryNodes(
            long offset, 
            out Dictionary<int, uint> nameOffsets,
            out Dictionary<int, uint> xlinkNameOffsets)
        {
            int watch = Environment.TickCount;
            nameOffsets = null;
            xlinkNameOffsets = null;

            EnsureValidOffset(offset, mReadableLength);

            int childCount = *(int*)(mDataPointer + offset);

            offset = offset + 4; // count size

            // An empty directory returns null and leaves both out dictionaries null, unlike
            // ReadDirectoryChildren, which returns an empty list.
            if (childCount == 0)
                return null;

            nameOffsets = new Dictionary<int, uint>();
            List<TreeNode> children = new List<TreeNode>(childCount);

            ChildItemRow child;
            for (int i = 0; i < childCount; i++)
            {
                child = *(ChildItemRow*)(mDataPointer + offset);

                offset += 11;

                // Xlink rows go into a separate dictionary that is created only on the first
                // xlink, so xlinkNameOffsets stays null for blocks without any.
                if (child.ChildType == ChildType.Xlink)
                {
                    if (xlinkNameOffsets == null)
                        xlinkNameOffsets = new Dictionary<int, uint>();

                    children.Add(BuildXlinkTreeNode(ref child, xlinkNameOffsets));
                }
                else
                {
                    children.Add(BuildTreeNode(ref child, nameOffsets));
                }

                mCount++;
            }

            mTotalTime += Environment.TickCount - watch;

            return children;
        }

        internal unsafe int LocateChildRevIdByName(
            long offset,
            string name,
            StringComparison comparison,
            ThreadSafeBidirectionalCache<string, uint> itemNameCache)
        {
            EnsureValidOffset(offset, mReadableLength);

            int childCount = *(int*)(mDataPointer + offset);

            offset = offset + 4; // count size

            if (childCount == 0)
                return -1;

            ChildItemRow child;
            for (int i = 0; i < childCount; i++)
            {
                child = *(ChildItemRow*)(mDataPointer + offset);

                offset += 11;

                string childName;
                // The name is resolved from its stored offset through the cache's reverse map; a
                // row whose offset is not cached is skipped rather than treated as a mismatch.
                if (itemNameCache.TryGetReverse(child.NameOffset, out childName))
                {
                    if (name.Equals(childName, comparison))
                        return child.RevisionId;
                }
            }

            // -1 means no match; unlike the other reads, this scan does not add to the timing
            // totals.
            return -1;
        }

        internal void LogTime()
        {
            mLog.InfoFormat(
                "ChildItemDataReader - {0} ms ({1} children built)",
                mTotalTime,
                mCount);
        }

        XlinkTreeNode BuildXlinkTreeNode(
            ref ChildItemRow childItem,
            Dictionary<int, uint> nameOffsets)
        {
            // The xlink node wraps an ordinary node built from the same row plus a new default
            // Xlink, so no xlink data is read here.
            return new XlinkTreeNode(
                BuildTreeNode(ref childItem, nameOffsets),
                new Xlink());
        }

        TreeNode BuildTreeNode(
            ref ChildItemRow childItem,
            Dictionary<int, uint> nameOffsets)
        {
            RevisionInfo revInfo = new RevisionInfo();
            revInfo.Id = childItem.RevisionId;
            // Any type other than Directory, Xlink included, becomes enTextFile.
            revInfo.Type = childItem.ChildType == ChildType.Directory ?
                EnumRevisionType.enDirectory : EnumRevisionType.enTextFile;

            // Keyed by revision id, so two rows with the same id in one block make Add throw.
            nameOffsets.Add(childItem.RevisionId, childItem.NameOffset);

            // The node carries an empty name; its name is reachable only through the offset
            // recorded just above.
            return new TreeNode(
                string.Empty,
                revInfo,
                childItem.GetIntFsProtection());
        }

        static void EnsureValidOffset(long offset, long readableLength)
        {
            if (offset > 0 && offset < readableLength)
                return;

            throw new Exception(string.Format(
                "ChildrenItemReader - the offset {0} is not valid (content length {1})",
                offset, readableLength));
        }

        int mTotalTime;
        int mCount;
        IMemoryMappedStorageFile mDataFile;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        unsafe byte* mDataPointer;
        long mReadableLength;
    }
}
