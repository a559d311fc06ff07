/*
 * Writes a workspace tree, an optional changed tree and related metadata into separate storage
 * files. Names from both trees are gathered first, and any not yet in the names file are appended
 * so every node can be written with a name offset. Each tree is then laid out breadth first in
 * fixed-size rows whose children offsets point back into the same file. Revisions and xlinks
 * referenced by nodes are appended to shared lists and stored as indexes into them. Fully checked
 * directories and their mount ids follow, then the revision rows, whose owners fill the seid index
 * written after them, and last the xlinks.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    internal static class WriteWorkspaceMetadata
    {
        internal static void Write(
            Codice.CM.Common.Workspaces.UvcsConnectionMetadata metadata,
            IMemoryMappedStorageFile wkTreeFile,
            IMemoryMappedStorageFile changedTreeFile,
            IMemoryMappedStorageFile revsFile,
            IMemoryMappedStorageFile fullyCheckedDirectoriesFile,
            IMemoryMappedStorageFile mountIdsFile,
            LockedStorageFile namesFile,
            LockedStorageFile seidsFile,
            LockedStorageFile xlinksFile)
        {
            // The cache starts from the names already stored, so only names absent from the file
            // get written.
            NamesCache namesCache = new NamesCache(
                Names.NameReader.Read(namesFile));

            // These walks count the nodes that size the reservations below and register every name
            // with the cache before any name offset is requested.
            int wkTreeCount = WalkTreeForNamesAndSize(
                metadata.WorkspaceTree, namesCache);

            int changedTreeCount = WalkTreeForNamesAndSize(
                metadata.ChangedTree, namesCache);

            List<string> missingNames = namesCache.GetMissingNames();

            List<long> missingNameOffsets = Names.NameWriter.Write(
                missingNames, namesFile);

            // Registering the new offsets must come before the tree writes, since each row asks
            // the cache for its name's offset.
            namesCache.RegisterWrittenNames(missingNames, missingNameOffsets);

            // revs and xlinks are filled as the trees are written. A node's stored index is its
            // position in these lists, so the changed tree's indexes continue after the workspace
            // tree's.
            List<RevisionInfo> revs = new List<RevisionInfo>(wkTreeCount + changedTreeCount);
            List<Xlink> xlinks = new List<Xlink>(10);

            WriteWorkspaceTree(
                metadata.WorkspaceTree, wkTreeCount,
                wkTreeFile, namesCache, revs, xlinks);

            // A null changed tree was counted as zero nodes above, and nothing is written for it.
            if (metadata.ChangedTree != null)
            {
                WriteChangedTree(
                    metadata.ChangedTree, changedTreeCount,
                    changedTreeFile, namesCache, revs, xlinks);
            }

            if (metadata.FullyCheckedDirectories != null &&
                metadata.FullyCheckedDirectories.Count > 0)
            {
                WriteFullyCheckedDirectories(
                    metadata.FullyCheckedDirectories,
                    fullyCheckedDirectoriesFile,
                    mountIdsFile);
            }

            WriteIndex<RepId> repIds = new WriteIndex<RepId>(10);
            // seids starts empty and is filled while the revision rows are written, so WriteSeids
            // must follow WriteRevisions.
            WriteIndex<SEID> seids = new WriteIndex<SEID>(100);

            // Revisions are written only after both trees, because the tree writes are what fill
            // revs.
            WriteRevisions(revs, revsFile, seids);

            WriteSeids(
                seids.Values.Select(s => new TreeRevisionSeidRow(
                    s.Data,
                    s.IsGroup)).ToList(),
                seidsFile);

            WriteXlinks(xlinks, xlinksFile);
        }

        static unsafe void WriteFullyCheckedDirectories(
            List<FullyCheckedDirectory> fullyCheckedDirectories,
            IMemoryMappedStorageFile fullyCheckedDirectoriesFile,
            IMemoryMappedStorageFile mountIdsFile)
        {
            // Mount ids are written first because each directory row stores the file offset of its
            // mount id row.
            List<MountPointId> sortedMountIds =
                GetRelatedMountIdsToFullyCheckedDirectories.GetSorted(
                    fullyCheckedDirectories);

            Dictionary<MountPointId, int> mountIdOffsetByMountPointId =
                WriteFullyCheckedDirectoriesMountIds(
                    sortedMountIds,
                    mountIdsFile);

            // Each directory row takes 8 bytes.
            long writeSize = fullyCheckedDirectories.Count * 8;

            long startOffset;

            byte* fileWritePointer = fullyCheckedDirectoriesFile.
                AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                FullyCheckedDirectoryRow* fileRow = (FullyCheckedDirectoryRow*)
                    (fileWritePointer + startOffset);

                foreach (FullyCheckedDirectory fullyCheckedDirectory in
                    fullyCheckedDirectories)
                {
                    // The mount id must be among those written above; otherwise the dictionary
                    // lookup throws.
                    FullyCheckedDirectoryRow fullyCheckedDirectoryRow =
                        new FullyCheckedDirectoryRow(
                            (int)fullyCheckedDirectory.ItemId,
                            mountIdOffsetByMountPointId[
                                fullyCheckedDirectory.MountId]);

                    *fileRow = fullyCheckedDirectoryRow;

                    fileRow++;
                }
            }
            finally
            {
                fullyCheckedDirectoriesFile.ReleaseAppendPointer(writeSize);
            }
        }

        /// <summary>
        /// Writes 20-byte mount id rows and returns each id's row offset. A parent is looked up
        /// among the offsets recorded so far, so every parent must come before its children in
        /// sortedMountIds or the lookup throws.
        /// </summary>
        static unsafe Dictionary<MountPointId, int> WriteFullyCheckedDirectoriesMountIds(
            List<MountPointId> sortedMountIds,
            IMemoryMappedStorageFile mountIdsFile)
        {
            long writeSize = sortedMountIds.Count * 20;

            long startOffset;

            byte* fileWritePointer = mountIdsFile.
                AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                Dictionary<MountPointId, int> mountIdOffsetByMountPointId =
                    new Dictionary<MountPointId, int>(sortedMountIds.Count);

                foreach (MountPointId mountPointId in sortedMountIds)
                {
                    // A root gets parent -1. Starting at offset 40, a root row lands at 40 and its
                    // child's row at 60, with parent 40.
                    MountPointIdRow mountPointIdRow = new MountPointIdRow(
                        mountPointId.Id,
                        mountPointId.Parent == null ?
                            -1 :
                            mountIdOffsetByMountPointId[mountPointId.Parent]);

                    MountPointIdRow* fileRow = (MountPointIdRow*)
                        (fileWritePointer + startOffset);

                    *fileRow = mountPointIdRow;

                    // startOffset serves both as the write cursor and as the recorded offset,
                    // narrowed to the int that directory rows store.
                    mountIdOffsetByMountPointId[mountPointId] = (int)startOffset;

                    startOffset += 20;
                }

                return mountIdOffsetByMountPointId;
            }
            finally
            {
                mountIdsFile.ReleaseAppendPointer(writeSize);
            }
        }

        /// <summary>
        /// Writes the tree as 20-byte rows in breadth-first order. The root sits at the start
        /// offset, and childrenOffset tracks where the next node's children will land. Because
        /// nodes are dequeued in the order their rows are written, each parent's reserved block
        /// matches where its children end up.
        /// </summary>
        static unsafe void WriteWorkspaceTree(
            TreeNode tree,
            int count,
            IMemoryMappedStorageFile file,
            NamesCache namesCache,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            long writeSize = count * 20;

            long startOffset;

            byte* fileWritePointer = file.
                AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                fileWritePointer = fileWritePointer + startOffset;

                // The root's children start right after the root row.
                long childrenOffset = startOffset + 20;
                WorkspaceTreeChildRow rootWorkspaceTreeChildRow = new WorkspaceTreeChildRow();

                FillChildRowFromNode(
                    tree,
                    namesCache.GetOffset(tree.Name),
                    childrenOffset,
                    GetRevisionIndex(tree.RevInfo, revs),
                    -1,
                    ref rootWorkspaceTreeChildRow);

                *(WorkspaceTreeChildRow*)fileWritePointer = rootWorkspaceTreeChildRow;

                fileWritePointer += 20;

                // Returning here still runs the finally block, so the one-row reservation is
                // released.
                if (!tree.HasChildren)
                    return;

                // Example from offset 0: a root with children A (one child) and B (none) writes A
                // at 20 and B at 40. childrenOffset moves to 60, so A points to 60 and the cursor
                // moves to 80; B stores 0 since it has no children.
                childrenOffset += tree.ChildrenCount * 20;

                Queue<TreeNode> nodes = new Queue<TreeNode>();
                nodes.Enqueue(tree);

                while (nodes.Count > 0)
                {
                    TreeNode thisNode = nodes.Dequeue();

                    foreach (TreeNode child in thisNode.Children)
                    {
                        // The root was written with xlink index -1; other nodes get -1 too when
                        // XlinkTreeNode.GetXlink yields null, and otherwise the next position in
                        // xlinks.
                        FillChildRowFromNode(
                            child,
                            namesCache.GetOffset(child.Name),
                            childrenOffset,
                            GetRevisionIndex(child.RevInfo, revs),
                            GetXlinkIndex(XlinkTreeNode.GetXlink(child), xlinks),
                            ref rootWorkspaceTreeChildRow);

                        *(WorkspaceTreeChildRow*)fileWritePointer = rootWorkspaceTreeChildRow;

                        fileWritePointer += 20;

                        if (child.HasChildren)
                        {
                            nodes.Enqueue(child);
                            childrenOffset += child.ChildrenCount * 20;
                        }
                    }
                }
            }
            finally
            {
                file.ReleaseAppendPointer(writeSize);
            }
        }

        /// <summary>
        /// Uses the same breadth-first layout and offset bookkeeping as WriteWorkspaceTree, but
        /// with 28-byte rows that also carry the replaced revision, replaced protection, status and
        /// checkout flag.
        /// </summary>
        static unsafe void WriteChangedTree(
            WorkspaceTreeChangedNode tree,
            int count,
            IMemoryMappedStorageFile file,
            NamesCache namesCache,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            long writeSize = count * 28;

            long startOffset;

            byte* fileWritePointer = file.
                AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                fileWritePointer = fileWritePointer + startOffset;

                long childrenOffset = startOffset + 28;
                WorkspaceChangedTreeChildRow rootWorkspaceChangedTreeChildRow = new WorkspaceChangedTreeChildRow();

                // GetXlinkIndex(null) returns -1 without touching the list, so the root row never
                // references an xlink.
                FillChangedChildRowFromNode(
                    tree,
                    namesCache.GetOffset(tree.Name),
                    childrenOffset,
                    GetRevisionIndex(tree.RevInfo, revs),
                    GetRevisionIndex(tree.ReplacedRevInfo, revs),
                    GetXlinkIndex(null, xlinks),
                    ref rootWorkspaceChangedTreeChildRow);

                *(WorkspaceChangedTreeChildRow*)fileWritePointer = rootWorkspaceChangedTreeChildRow;

                fileWritePointer += 28;

                if (!tree.HasChildren)
                    return;

                childrenOffset += tree.ChildrenCount * 28;

                Queue<TreeNode> nodes = new Queue<TreeNode>();
                nodes.Enqueue(tree);

                while (nodes.Count > 0)
                {
                    TreeNode thisNode = nodes.Dequeue();

                    // The typed loop variable casts every child to WorkspaceTreeChangedNode, so a
                    // child of any other type throws InvalidCastException.
                    foreach (WorkspaceTreeChangedNode child in thisNode.Children)
                    {
                        FillChangedChildRowFromNode(
                            child,
                            namesCache.GetOffset(child.Name),
                            childrenOffset,
                            GetRevisionIndex(child.RevInfo, revs),
                            GetRevisionIndex(child.ReplacedRevInfo, revs),
                            GetXlinkIndex(child.Xlink, xlinks),
                            ref rootWorkspaceChangedTreeChildRow);

                        *(WorkspaceChangedTreeChildRow*)fileWritePointer = rootWorkspaceChangedTreeChildRow;

                        fileWritePointer += 28;

                        if (child.HasChildren)
                        {
                            nodes.Enqueue(child);

                            childrenOffset += child.ChildrenCount * 28;
                        }
                    }
                }
            }
            finally
            {
                file.ReleaseAppendPointer(writeSize);
            }
        }

        static unsafe void WriteRevisions(
            List<RevisionInfo> revs,
            IMemoryMappedStorageFile file,
            WriteIndex<SEID> seids)
        {
            // Rows are 96 bytes and written in revs order, so row n holds the revision that tree
            // nodes refer to by index n.
            long writeSize = revs.Count * 96;

            long startOffset;

            byte* fileWritePointer = file.
                AcquireAppendPointer(writeSize, out startOffset);

            try
            {
                WorkspaceTreeRevisionRow workspaceTreeRevisionRow = new WorkspaceTreeRevisionRow();

                WorkspaceTreeRevisionRow* rowsInFile =
                    (WorkspaceTreeRevisionRow*)(fileWritePointer + startOffset);

                foreach (RevisionInfo rev in revs)
                {
                    workspaceTreeRevisionRow.Id = (int)rev.Id;
                    // The GUID and hash are copied into fixed-size buffers inside the row through
                    // the address of their first element.
                    WriteGuid.ToRowField(rev.GUID, &(workspaceTreeRevisionRow.Guid.FixedElementField));
                    workspaceTreeRevisionRow.ItemId = (int)rev.ItemId;
                    workspaceTreeRevisionRow.ParentId = (int)rev.ParentId;
                    workspaceTreeRevisionRow.ChangesetId = (int)rev.Changeset;
                    workspaceTreeRevisionRow.BranchId = (int)rev.BranchId;
                    workspaceTreeRevisionRow.Size = rev.Size;
                    // The timestamp is stored as UTC ticks.
                    workspaceTreeRevisionRow.Timestamp = rev.UtcTimeStamp.Ticks;
                    workspaceTreeRevisionRow.RepId = rev.RepId.Id;
                    workspaceTreeRevisionRow.RepModuleId = rev.RepId.DeprecatedModuleId;
                    // The owner is stored as the index seids returns; seids.Values is what
                    // WriteSeids writes afterward.
                    workspaceTreeRevisionRow.OwnerIndex = seids.GetIndex(rev.Owner);
                    workspaceTreeRevisionRow.Type = (byte)rev.Type;
                    workspaceTreeRevisionRow.HashAlgorithm = (byte)rev.Hash.HashAlgorithm;
                    WorkspaceTreeRevisionRow.SetHash(
                        rev.Hash.Hash,
                        &(workspaceTreeRevisionRow.Hash.FixedElementField));

                    *rowsInFile = workspaceTreeRevisionRow;

                    rowsInFile++;
                }
            }
            finally
            {
                file.ReleaseAppendPointer(writeSize);
            }
        }

        static void WriteXlinks(
            List<Xlink> xlinks,
            LockedStorageFile file)
        {
            // Xlinks replace the file's content: a 16-bit count followed by each serialized xlink,
            // committed together or rolled back on any failure.
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();

            try
            {
                writer.WriteUInt16((ushort)xlinks.Count);

                foreach (Xlink xlink in xlinks)
                    SerializedObjectManager.SerializeXlink(xlink, writer);

                file.CommitForReset(writer, true);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }

        static void WriteSeids(
            List<TreeRevisionSeidRow> seids,
            LockedStorageFile file)
        {
            // Uses the same reset write as WriteXlinks: a 16-bit count, then each seid's string
            // and group flag.
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();

            try
            {
                writer.WriteUInt16((ushort)seids.Count);

                foreach (TreeRevisionSeidRow seid in seids)
                {
                    writer.WriteString(seid.Data);
                    writer.WriteBool(seid.IsGroup);
                }

                file.CommitForReset(writer, true);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }

        /// <summary>
        /// Counts the root and all its descendants breadth first while registering every name; a
        /// null tree counts as 0. A root with two children, one of which has three, gives 1 + 2 + 3
        /// = 6.
        /// </summary>
        static int WalkTreeForNamesAndSize(TreeNode tree, NamesCache namesCache)
        {
            if (tree == null)
                return 0;

            int result = 1;

            namesCache.CheckName(tree.Name);

            if (!tree.HasChildren)
                return result;

            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(tree);

            while (nodes.Count > 0)
            {
                TreeNode thisNode = nodes.Dequeue();

                result += thisNode.ChildrenCount;

                foreach (TreeNode child in thisNode.Children)
                {
                    namesCache.CheckName(child.Name);

                    if (child.HasChildren)
                        nodes.Enqueue(child);
                }
            }

            return result;
        }

        static void FillChildRowFromNode(
            TreeNode node,
            long namesOffset,
            long childrenOffset,
            int revisionIndex,
            short xlinkIndex,
            ref WorkspaceTreeChildRow row)
        {
            row.NameOffset = (uint)namesOffset;
            row.ChildrenCount = (uint)node.ChildrenCount;
            // A childless node stores 0 as its children offset, whatever cursor value was passed
            // in.
            row.ChildrenOffset = node.ChildrenCount == 0 ? 0 : (uint)childrenOffset;
            row.RevisionIndex = revisionIndex;
            row.XlinkIndex = xlinkIndex;
            row.FSProtection = (ushort)node.ItemFSProtection;
        }

        static void FillChangedChildRowFromNode(
            WorkspaceTreeChangedNode node,
            long namesOffset,
            long childrenOffset,
            int revisionIndex,
            int replacedRevisionIndex,
            short xlinkIndex,
            ref WorkspaceChangedTreeChildRow row)
        {
            row.NameOffset = (uint)namesOffset;
            row.ChildrenCount = (uint)node.ChildrenCount;
            row.ChildrenOffset = node.ChildrenCount == 0 ? 0 : (uint)childrenOffset;
            row.RevisionIndex = revisionIndex;
            row.ReplacedRevisionIndex = replacedRevisionIndex;
            row.XlinkIndex = xlinkIndex;
            row.FSProtection = (ushort)node.ItemFSProtection;
            row.ReplacedFSProtection = (ushort)node.ReplacedFsProtection;
            row.Status = (byte)node.Status;
            row.CheckedOut = node.CheckedOut;
        }

        /// <summary>
        /// Appends without checking for repeats, so a revision referenced twice gets two rows; null
        /// maps to -1. With three revisions already listed, the next one gets index 3.
        /// </summary>
        static int GetRevisionIndex(RevisionInfo revInfo, List<RevisionInfo> revs)
        {
            if (revInfo == null)
                return -1;

            revs.Add(revInfo);

            return revs.Count - 1;
        }

        /// <summary>
        /// Xlink indexes follow the same append rule, narrowed to short.
        /// </summary>
        static short GetXlinkIndex(Xlink xlink, List<Xlink> xlinks)
        {
            if (xlink == null)
                return -1;

            xlinks.Add(xlink);

            return (short)(xlinks.Count - 1);
        }
    }
}
