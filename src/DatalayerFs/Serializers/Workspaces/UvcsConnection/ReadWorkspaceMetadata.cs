/*
 * Rebuilds a connection's tree data from its metadata set files. Names, owners and xlinks are read
 * first as lookup tables. Revisions come next because their rows refer to owners by index. Both
 * trees are then walked breadth-first from the root at the start of the data area, resolving name
 * offsets, revision indexes and xlink indexes against those tables. Fully checked directories are
 * resolved against mount ids keyed by the offset of their rows.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.Utils;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// Loads the trees, revisions, owners, xlinks and fully checked directories that
    /// WriteWorkspaceMetadata saved. Only the tree data is filled in; the connection's id, target
    /// and server come from its connection row.
    /// </summary>
    internal static class ReadWorkspaceMetadata
    {
        internal static UvcsConnectionMetadata Read(
            IMemoryMappedStorageFile wkTreeFile,
            IMemoryMappedStorageFile changedTreeFile,
            IMemoryMappedStorageFile revsFile,
            IMemoryMappedStorageFile fullyCheckedDirectoriesFile,
            IMemoryMappedStorageFile mountIdsFile,
            LockedStorageFile namesFile,
            LockedStorageFile seidsFile,
            LockedStorageFile xlinksFile)
        {
            // Tree rows store the byte offset of their name, so names are keyed by offset, not by
            // position.
            Dictionary<long, string> names = ReadNames(namesFile);
            // Revision rows refer to owners by position in this list, so it has to be read before
            // the revisions.
            List<SEID> seids = ReadIndexedList(seidsFile, ReadSeid);
            // A tree row's XlinkIndex is a position in this list.
            List<Xlink> xlinks = ReadIndexedList(xlinksFile, SerializedObjectManager.DeserializeXlink);
            List<RevisionInfo> revs = ReadRevisions(revsFile, seids);

            UvcsConnectionMetadata result = new UvcsConnectionMetadata();

            // Either tree is null when its file holds no rows.
            result.WorkspaceTree = ReadWorkspaceTree(wkTreeFile, names, revs, xlinks);
            result.ChangedTree = ReadChangedTree(changedTreeFile, names, revs, xlinks);
            result.FullyCheckedDirectories = ReadFullyCheckedDirectories(
                fullyCheckedDirectoriesFile, mountIdsFile);

            return result;
        }

        static Dictionary<long, string> ReadNames(LockedStorageFile namesFile)
        {
            NamesData namesData = NameReader.Read(namesFile);

            Dictionary<long, string> result = new Dictionary<long, string>(namesData.Names.Count);

            for (int i = 0; i < namesData.Names.Count; i++)
                result[namesData.Offsets[i]] = namesData.Names[i];

            return result;
        }

        /// <summary>
        /// Reads a string and then a boolean, the layout TreeRevisionSeidRow describes.
        /// </summary>
        static SEID ReadSeid(PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            bool isGroup = reader.ReadBoolean();

            return new SEID(data, isGroup);
        }

        /// <summary>
        /// Reads a 16-bit count and that many items, so item i is the one at index i. A file with
        /// no content gives an empty list.
        /// </summary>
        static List<T> ReadIndexedList<T>(
            LockedStorageFile file, Func<PlasticBinaryReader, T> readItem)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);

            try
            {
                // A reader already at the end means no count was written, so an empty list is
                // returned instead of reading past the end.
                if (reader.Position >= length)
                    return new List<T>(0);

                // The count is 16 bits, so a list holds at most 65535 items.
                ushort count = reader.ReadUInt16();

                List<T> result = new List<T>(count);

                for (int i = 0; i < count; i++)
                    result.Add(readItem(reader));

                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        static unsafe List<RevisionInfo> ReadRevisions(
            IMemoryMappedStorageFile file, List<SEID> seids)
        {
            long length;
            byte* pointer = file.AcquireReadPointer(out length);

            try
            {
                // Integer division drops a trailing partial row; a data area two and a half rows
                // long gives a count of 2. Row i becomes revs[i], which is what RevisionIndex and
                // ReplacedRevisionIndex address.
                long count = (length - MemoryMappedStorageFile.DataOffset) /
                    WorkspaceTreeRevisionRow.StructSize;

                List<RevisionInfo> result = new List<RevisionInfo>((int)count);

                WorkspaceTreeRevisionRow* rows =
                    (WorkspaceTreeRevisionRow*)(pointer + MemoryMappedStorageFile.DataOffset);

                for (long i = 0; i < count; i++)
                {
                    // The row is copied out of the mapped memory, and the address of that local
                    // copy is what BuildRevisionInfo receives.
                    WorkspaceTreeRevisionRow row = rows[i];
                    result.Add(BuildRevisionInfo(&row, seids));
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static unsafe RevisionInfo BuildRevisionInfo(WorkspaceTreeRevisionRow* row, List<SEID> seids)
        {
            RevisionInfo result = new RevisionInfo();

            result.Id = row->Id;
            result.GUID = ReadGuid.FromRowField(&(row->Guid.FixedElementField));
            result.ItemId = row->ItemId;
            result.ParentId = row->ParentId;
            result.Changeset = row->ChangesetId;
            result.BranchId = row->BranchId;
            result.Size = row->Size;
            // Timestamp holds ticks and is read as UTC.
            result.UtcTimeStamp = new DateTime(row->Timestamp, DateTimeKind.Utc);
            result.RepId = new RepId(row->RepId, row->RepModuleId);
            // A negative owner index means the revision has no owner.
            result.Owner = row->OwnerIndex < 0 ? null : seids[row->OwnerIndex];
            result.Type = (EnumRevisionType)row->Type;

            HashAlgorithmType hashAlgorithm = (HashAlgorithmType)row->HashAlgorithm;
            // Only as many bytes as the algorithm's hash size are read from the fixed hash buffer.
            result.Hash = new HashInfo(
                hashAlgorithm,
                WorkspaceTreeRevisionRow.GetHash(
                    &(row->Hash.FixedElementField),
                    RevisionHash.GetByteHashSize(hashAlgorithm)));

            return result;
        }

        /// <summary>
        /// The root row is the first one; an empty file gives null.
        /// </summary>
        static unsafe TreeNode ReadWorkspaceTree(
            IMemoryMappedStorageFile file,
            Dictionary<long, string> names,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            long length;
            byte* pointer = file.AcquireReadPointer(out length);

            try
            {
                // A file with nothing past DataOffset has no root row.
                if (length <= MemoryMappedStorageFile.DataOffset)
                    return null;

                // The root is the first row of the data area.
                WorkspaceTreeChildRow rootRow =
                    *(WorkspaceTreeChildRow*)(pointer + MemoryMappedStorageFile.DataOffset);

                TreeNode root = BuildNode(ref rootRow, names, revs, xlinks);

                // The walk is breadth-first, and each node is queued with its row so its children
                // can be found when it is dequeued.
                Queue<(TreeNode, WorkspaceTreeChildRow)> pending =
                    new Queue<(TreeNode, WorkspaceTreeChildRow)>();
                pending.Enqueue((root, rootRow));

                while (pending.Count > 0)
                {
                    (TreeNode node, WorkspaceTreeChildRow row) = pending.Dequeue();

                    if (row.ChildrenCount == 0)
                        continue;

                    // The child list is sized first, then filled in file order without duplicate
                    // or name checks.
                    node.InitChildrenWithKnownSize((int)row.ChildrenCount);

                    // A node's children are contiguous rows starting at ChildrenOffset, counted
                    // from the start of the mapping rather than from DataOffset. Three children at
                    // offset X lie at X, X plus one row size, and X plus two row sizes.
                    WorkspaceTreeChildRow* childRows =
                        (WorkspaceTreeChildRow*)(pointer + row.ChildrenOffset);

                    for (uint i = 0; i < row.ChildrenCount; i++)
                    {
                        WorkspaceTreeChildRow childRow = childRows[i];
                        TreeNode child = BuildNode(ref childRow, names, revs, xlinks);

                        node.AddChildWithoutChecks(child);
                        pending.Enqueue((child, childRow));
                    }
                }

                return root;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Follows the same layout rules and breadth-first walk as ReadWorkspaceTree, over the
        /// longer changed-tree rows.
        /// </summary>
        static unsafe WorkspaceTreeChangedNode ReadChangedTree(
            IMemoryMappedStorageFile file,
            Dictionary<long, string> names,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            long length;
            byte* pointer = file.AcquireReadPointer(out length);

            try
            {
                if (length <= MemoryMappedStorageFile.DataOffset)
                    return null;

                WorkspaceChangedTreeChildRow rootRow =
                    *(WorkspaceChangedTreeChildRow*)(pointer + MemoryMappedStorageFile.DataOffset);

                WorkspaceTreeChangedNode root = BuildChangedNode(ref rootRow, names, revs, xlinks);

                Queue<(WorkspaceTreeChangedNode, WorkspaceChangedTreeChildRow)> pending =
                    new Queue<(WorkspaceTreeChangedNode, WorkspaceChangedTreeChildRow)>();
                pending.Enqueue((root, rootRow));

                while (pending.Count > 0)
                {
                    (WorkspaceTreeChangedNode node, WorkspaceChangedTreeChildRow row) =
                        pending.Dequeue();

                    if (row.ChildrenCount == 0)
                        continue;

                    node.InitChildrenWithKnownSize((int)row.ChildrenCount);

                    WorkspaceChangedTreeChildRow* childRows =
                        (WorkspaceChangedTreeChildRow*)(pointer + row.ChildrenOffset);

                    for (uint i = 0; i < row.ChildrenCount; i++)
                    {
                        WorkspaceChangedTreeChildRow childRow = childRows[i];
                        WorkspaceTreeChangedNode child =
                            BuildChangedNode(ref childRow, names, revs, xlinks);

                        node.AddChildWithoutChecks(child);
                        pending.Enqueue((child, childRow));
                    }
                }

                return root;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static TreeNode BuildNode(
            ref WorkspaceTreeChildRow row,
            Dictionary<long, string> names,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            // A negative revision index gives a node with no revision.
            RevisionInfo revInfo = GetRevision(row.RevisionIndex, revs);
            // Protections are stored as 16 bits; -1 comes back from 0xFFFF.
            int fsProtection = (short)row.FSProtection;

            // An xlink row becomes an XlinkTreeNode built from the xlink, and its NameOffset is
            // never looked up.
            if (row.XlinkIndex >= 0)
                return new XlinkTreeNode(xlinks[row.XlinkIndex], revInfo, fsProtection);

            return new TreeNode(names[row.NameOffset], revInfo, fsProtection);
        }

        static WorkspaceTreeChangedNode BuildChangedNode(
            ref WorkspaceChangedTreeChildRow row,
            Dictionary<long, string> names,
            List<RevisionInfo> revs,
            List<Xlink> xlinks)
        {
            // Unlike BuildNode, this always looks up the name, even for xlinks, and attaches any
            // xlink afterwards.
            WorkspaceTreeChangedNode result = new WorkspaceTreeChangedNode(
                names[row.NameOffset],
                GetRevision(row.RevisionIndex, revs),
                (TreeNodeStatus)row.Status);

            result.ItemFSProtection = (short)row.FSProtection;
            result.CheckedOut = row.CheckedOut;

            // A negative replaced index leaves the node unreplaced. The replaced protection is set
            // in every case, with the same 16-bit sign conversion as the item protection.
            RevisionInfo replacedRevInfo = GetRevision(row.ReplacedRevisionIndex, revs);
            if (replacedRevInfo != null)
                result.SetAsReplaced(replacedRevInfo);

            result.SetAsReplacedFsProtection((short)row.ReplacedFSProtection);

            if (row.XlinkIndex >= 0)
                result.Xlink = xlinks[row.XlinkIndex];

            return result;
        }

        /// <summary>
        /// A negative index stands for no revision; an index past the end of the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static RevisionInfo GetRevision(int revisionIndex, List<RevisionInfo> revs)
        {
            if (revisionIndex < 0)
                return null;

            return revs[revisionIndex];
        }

        /// <summary>
        /// Mount ids are read first: each row's parent lies before it, so every parent is built
        /// by the time a child refers to its offset.
        /// </summary>
        static unsafe List<FullyCheckedDirectory> ReadFullyCheckedDirectories(
            IMemoryMappedStorageFile fullyCheckedDirectoriesFile,
            IMemoryMappedStorageFile mountIdsFile)
        {
            Dictionary<int, MountPointId> mountIdByOffset = ReadMountIds(mountIdsFile);

            long length;
            byte* pointer = fullyCheckedDirectoriesFile.AcquireReadPointer(out length);

            try
            {
                List<FullyCheckedDirectory> result = new List<FullyCheckedDirectory>();

                // Rows are read from DataOffset while a whole row fits. With 8-byte rows and 20
                // data bytes, rows start at DataOffset and DataOffset plus 8, and the last 4 bytes
                // are ignored.
                for (long offset = MemoryMappedStorageFile.DataOffset;
                     offset + FullyCheckedDirectoryRow.StructSize <= length;
                     offset += FullyCheckedDirectoryRow.StructSize)
                {
                    FullyCheckedDirectoryRow row = *(FullyCheckedDirectoryRow*)(pointer + offset);

                    // MountIdOffset must be the offset of a row read by ReadMountIds, or the
                    // dictionary lookup throws KeyNotFoundException.
                    result.Add(new FullyCheckedDirectory(
                        mountIdByOffset[row.MountIdOffset], row.ItemId));
                }

                return result;
            }
            finally
            {
                fullyCheckedDirectoriesFile.ReleaseReadPointer();
            }
        }

        static unsafe Dictionary<int, MountPointId> ReadMountIds(IMemoryMappedStorageFile file)
        {
            long length;
            byte* pointer = file.AcquireReadPointer(out length);

            try
            {
                Dictionary<int, MountPointId> result = new Dictionary<int, MountPointId>();

                // Keys are absolute offsets within the mapping, the same kind of value that
                // ParentOffset and MountIdOffset hold.
                for (long offset = MemoryMappedStorageFile.DataOffset;
                     offset + MountPointIdRow.StructSize <= length;
                     offset += MountPointIdRow.StructSize)
                {
                    MountPointIdRow row = *(MountPointIdRow*)(pointer + offset);
                    Guid id = MountPointIdRow.GetId(ref row);

                    // A ParentOffset of -1 marks a root. Any other value must be a row already
                    // read, so a row whose ParentOffset equals DataOffset hangs under the first
                    // row.
                    result[(int)offset] = row.ParentOffset == -1 ?
                        MountPointId.BuildRootFromSerialization(id) :
                        MountPointId.BuildForXlink(id, result[row.ParentOffset]);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }
    }
}
