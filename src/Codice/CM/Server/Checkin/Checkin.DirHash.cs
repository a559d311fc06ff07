/*
 * Computes a content hash for each directory revision in a checkin batch from that directory's
 * children. CalculateDirectoriesHash takes one pooled buffer, sized from the largest child list,
 * and reuses it for every directory. CalculateDirectoryHash sorts a directory's children by name,
 * writes each child's name, item id and protection into that buffer as separated text, and hashes
 * only the bytes it wrote. Item ids are looked up in CheckinIdsMapper, so every child's revision
 * id must be registered with MapRevToItem before hashing starts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinDirHashCalculator
    {
        /// <summary>
        /// Byte written between the fields of a single child.
        /// </summary>
        const byte FIELD_SEPARATOR = 44;

        internal static void CalculateDirectoriesHash(
            Dictionary<RevisionInfo, List<ChildItem>> childrenByDirRev,
            HashAlgorithmType hashAlgorithmType,
            CheckinIdsMapper idsMapper)
        {
            if (childrenByDirRev.Count == 0)
                return;

            // Null child lists count as zero. For example, if the largest list has 60000 entries,
            // the code picks 16 MB, and if it has 49999 it picks 8 MB.
            var maxChildrenCount = childrenByDirRev.Values.Max(list => list?.Count ?? 0);
            var bufferSizeInMegabytes = maxChildrenCount < 50000 ? 8 : 16;

            // The optimal buffer size depends on the number of childs the most populated dir in the batch has.
            // The smaller the most populated dir has, the smaller the buffer should be. Large buffers don't perform better
            // if they're larger than needed. In the contrary, they perform a little bit worse.
            // If the most populated dir is larger than ~50k entries, then you need a bigger buffer.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                bufferSizeInMegabytes * 1024 * 1024);

            try
            {
                foreach (KeyValuePair<RevisionInfo, List<ChildItem>> dirPair in childrenByDirRev)
                {
                    // The hash is stored on the dictionary key itself. A directory with a null or
                    // empty child list gets a HashInfo over an empty byte array.
                    dirPair.Key.Hash = new HashInfo(
                        hashAlgorithmType, CalculateDirectoryHash(
                            dirPair.Value, buffer, hashAlgorithmType, idsMapper));
                }
            }
            finally
            {
                // Runs even when hashing throws, so the buffer always goes back to the pool.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        static byte[] CalculateDirectoryHash(
            List<ChildItem> children,
            byte[] buffer,
            HashAlgorithmType hashAlgorithmType,
            CheckinIdsMapper idsMapper)
        {
            if (children == null || children.Count == 0)
                return Array.Empty<byte>();

            // Sorts the caller's list in place, so the hash does not depend on the order the
            // children arrived in. string.Compare without options uses the current culture.
            children.Sort(mSorter);

            // Every directory starts writing at offset zero, overwriting the previous directory's
            // bytes in the shared buffer.
            int bufferOffset = 0;

            foreach (ChildItem child in children)
            {
                CopyStringToBuffer(child.Name, buffer, ref bufferOffset);
                buffer[bufferOffset++] = FIELD_SEPARATOR;
                // Rev id -1 maps to -1 without a lookup. Any other id that was never mapped throws
                // KeyNotFoundException.
                CopyStringToBuffer(idsMapper.GetItemFromRev(child.FileRevisionId).ToString(), buffer, ref bufferOffset);
                buffer[bufferOffset++] = FIELD_SEPARATOR;
                CopyStringToBuffer(child.ItemFSProtection.ToString(), buffer, ref bufferOffset);
            }

            // Only the first bufferOffset bytes are hashed, so stale bytes past that point do not
            // affect the result.
            return CryptoServices.ComputeHash(
                hashAlgorithmType,
                buffer,
                0,
                bufferOffset);
        }

        /// <summary>
        /// Writes each UTF-16 char as its low 8 bits, one byte per char, and advances the caller's
        /// offset. Writing past the end of the buffer throws IndexOutOfRangeException.
        /// </summary>
        static unsafe void CopyStringToBuffer(string data, byte[] buffer, ref int bufferOffset)
        {
            int dataLength = data.Length;
            fixed (char* charPtr = data)
            {
                char* dataPtr = charPtr;

                for (int i = 0; i < dataLength; i++)
                {
                    buffer[bufferOffset++] = (byte)(*dataPtr);
                    dataPtr++;
                }
            }
        }

        /// <summary>
        /// Has no state, so a single instance is shared by every sort.
        /// </summary>
        static readonly ChildrenComparer mSorter = new ChildrenComparer();

        class ChildrenComparer : IComparer<ChildItem>
        {
            public int Compare(ChildItem x, ChildItem y)
            {
                return string.Compare(x.Name, y.Name);
            }
        }
    }

    /// <summary>
    /// Maps revision ids to item ids for the current checkin. Mapping the same revision id again
    /// overwrites the earlier entry.
    /// </summary>
    internal class CheckinIdsMapper
    {
        internal long GetItemFromRev(long revId)
        {
            if (revId == -1)
                return -1;

            return mRevIdItemIdMap[revId];
        }

        internal void MapRevToItem(RevisionInfo revInfo)
        {
            // Null revisions are ignored, not mapped.
            if (revInfo == null)
                return;

            mRevIdItemIdMap[revInfo.Id] = revInfo.ItemId;
        }

        Dictionary<long, long> mRevIdItemIdMap = new Dictionary<long, long>();
    }
}
