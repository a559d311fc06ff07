/*
 * Serializes child items, grouped by directory revision, into an append-only data file and a
 * matching index file, then updates an in-memory index cache. Items are first grouped per
 * directory revision, and each group is written as a 4-byte count followed by 11-byte rows.
 * WriteChildrenData returns the offset where the whole run begins. WriteChildrenIndexes then walks
 * the same groups in the same order to compute each group's offset from that start, so both calls
 * must receive the same list unchanged. Every child name must already be in the repository name
 * cache before data is written.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Tree
{
    public static class ChildItemWriter
    {
        /// <summary>
        /// Returns names not yet present as direct keys in the cache; the set collapses repeats, so
        /// two items with the same new name yield one entry.
        /// </summary>
        public static HashSet<string> GetNewNames(
            List<ChildItem> childItems, 
            ThreadSafeBidirectionalCache<string, uint> repItemNames)
        {
            int watch = Environment.TickCount;

            HashSet<string> result = new HashSet<string>();

            foreach (ChildItem item in childItems)
            {
                if (!repItemNames.ContainsDirectKey(item.Name))
                    result.Add(item.Name);
            }

            mLog.DebugFormat(
                "Time getting new names {0} ms ({1})", 
                Environment.TickCount - watch, 
                result.Count);

            return result;
        }

        public static void WriteChildItems(
            uint orgId,
            RepId repId,
            List<RevisionChildren> children,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile childrenFile = storageFiles.GetRepositoryChildItemDataFile(orgId, repId);

            LockedStorageFile xlinksStorageFile = storageFiles.GetRepositoryXlinkDataFile(orgId, repId);

            ThreadSafeBidirectionalCache<string, uint> repItemNames = itemNameCache.GetRepositoryCache(orgId, repId);

            // The returned value is the file offset of the first written group, which
            // WriteChildrenIndexes uses as the base for every group's offset.
            long dataLength = WriteChildrenData(
                children, repItemNames, childrenFile, xlinksStorageFile);

            WriteChildrenIndexes(
                children,
                dataLength,
                storageFiles.GetRepositoryChildItemIndexFile(orgId, repId),
                childItemIndexCache.GetRepositoryCacheToUpdate(orgId, repId));
        }

        internal static List<RevisionChildren> IndexChildrenByDirRevision(
            List<ChildItem> childItems)
        {
            int watch = Environment.TickCount;

            Dictionary<long, RevisionChildren> result =
                new Dictionary<long, RevisionChildren>();

            foreach (ChildItem child in childItems)
            {
                RevisionChildren revisionChildren;
                // Groups by directory revision id while keeping each group's children in input
                // order; the order of the returned groups follows the dictionary's enumeration.
                if (!result.TryGetValue(child.DirectoryRevisionId, out revisionChildren))
                {
                    revisionChildren = new RevisionChildren();
                    revisionChildren.DirRevId = (int)child.DirectoryRevisionId;
                    result[child.DirectoryRevisionId] = revisionChildren;
                }

                revisionChildren.Children.Add(child);
            }

            mLog.DebugFormat(
                "Time indexing children data {0} ms ({1})",
                Environment.TickCount - watch,
                childItems.Count);

            return new List<RevisionChildren>(result.Values);
        }

        public static unsafe long WriteChildrenData(
            List<RevisionChildren> children,
            ThreadSafeBidirectionalCache<string, uint> repItemNames,
            IMemoryMappedStorageFile childrenFile,
            LockedStorageFile xlinksFile)
        {
            int count = 0;
            int watch = Environment.TickCount;

            // Space is reserved up front at 4 bytes per group plus 11 per child, so groups of 3
            // and 0 children need 4+33+4 = 41 bytes.
            long writeSize = 0;
            foreach (RevisionChildren rev in children)
            {
                writeSize += sizeof(int);
                writeSize += rev.Children.Count * 11;
            }

            long startOffset;

            XlinkWriter xlinkWriter = XlinkWriter.Build(xlinksFile);

            byte* fileWritePointer =
                childrenFile.AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                // The append pointer addresses the file start, so the write cursor is moved to the
                // reserved offset.
                fileWritePointer = fileWritePointer + startOffset;

                // One row value is reused; ChildType, RevisionId, NameOffset and FSProtection are
                // all overwritten for every child before the row is copied into the file.
                ChildItemRow childItemRow = new ChildItemRow();

                foreach (RevisionChildren revChildren in children)
                {
                    int* rowsCount = (int*)fileWritePointer;

                    *rowsCount = revChildren.Children.Count;

                    fileWritePointer += sizeof(int);

                    foreach (ChildItem child in revChildren.Children)
                    {
                        // For an xlink child, the row's revision id field holds the value returned
                        // by the xlink writer instead of a file revision id.
                        if (ChildXlink.IsChildXlinkInfo(child))
                        {
                            childItemRow.ChildType = ChildType.Xlink;
                            childItemRow.RevisionId = xlinkWriter.Write(
                                ChildXlink.GetXlink(child));
                        }
                        else
                        {
                            childItemRow.ChildType = child.IsDirectory ?
                                ChildType.Directory : ChildType.File;
                            childItemRow.RevisionId = (int)child.FileRevisionId;
                        }

                        // A name missing from the cache aborts the whole write, and the catch
                        // below then rolls back the xlinks written so far.
                        if (!repItemNames.TryGetDirect(
                                child.Name,
                                out childItemRow.NameOffset))
                        {
                            throw new NotSupportedException(string.Format(
                                "Name {0} not found", child.Name));
                        }

                        childItemRow.FSProtection =
                            (ushort)child.ItemFSProtection;

                        ChildItemRow* rowInFile = (ChildItemRow*)
                            (fileWritePointer);

                        *rowInFile = childItemRow;

                        fileWritePointer += 11;

                        count++;
                    }
                }

                xlinkWriter.Commit();
            }
            catch
            {
                // On failure the xlink writes are rolled back, and the release in the finally
                // block receives zero rather than the reserved size.
                xlinkWriter.Rollback();
                writeSize = 0;

                throw;
            }
            finally
            {
                childrenFile.ReleaseAppendPointer(writeSize);
            }

            mLog.DebugFormat(
                "Time writing children data {0} ms ({1})",
                Environment.TickCount - watch,
                count);

            // This is the offset of the first count field, not the length of the data.
            return startOffset;
        }

        public static unsafe void WriteChildrenIndexes(
            List<RevisionChildren> children,
            long dataOffset,
            IMemoryMappedStorageFile file,
            ThreadSafeCache<int, long> repChildItemIndexCache)
        {
            int watch = Environment.TickCount;

            // Each index row takes 12 bytes, holding an int id and a long offset.
            long writeSize = children.Count * 12;

            List<IdOffsetIndexRow> rowsWritten =
                new List<IdOffsetIndexRow>(children.Count);

            long startOffset;

            byte* fileWritePointer =
                file.AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                IdOffsetIndexRow rowContent = new IdOffsetIndexRow();

                IdOffsetIndexRow* rowsInFile =
                    (IdOffsetIndexRow*)(fileWritePointer + startOffset);

                foreach (RevisionChildren child in children)
                {
                    rowContent.Id = child.DirRevId;
                    rowContent.Offset = dataOffset;

                    // Rows are kept so that the cache is updated only after the file write has
                    // completed and its pointer has been released.
                    rowsWritten.Add(rowContent);

                    *rowsInFile = rowContent;

                    rowsInFile++;

                    // Advances by the same 4 + 11-per-child size used when writing data. From base
                    // 100, groups of 3 and 2 children get offsets 100 and 137.
                    dataOffset += (sizeof(int) + child.Children.Count * 11);
                }
            }
            catch
            {
                writeSize = 0;
                throw;
            }
            finally
            {
                file.ReleaseAppendPointer(writeSize);
            }

            mLog.DebugFormat(
                "Time writing children index {0} ms ({1})",
                Environment.TickCount - watch,
                children.Count);

            // Without a cache the file is still written; only the cache update is skipped.
            if (repChildItemIndexCache == null)
                return;

            repChildItemIndexCache.EnsureCapacityForAdding(rowsWritten.Count);

            foreach (IdOffsetIndexRow row in rowsWritten)
            {
                repChildItemIndexCache.Set(row.Id, row.Offset);
            }
        }

        public const int ChildCountOffset = 4;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Pairs one directory revision id with its children, in the order they will be written.
        /// </summary>
        public class RevisionChildren
        {
            public int DirRevId;
            public List<ChildItem> Children = new List<ChildItem>();
        }
    }
}
