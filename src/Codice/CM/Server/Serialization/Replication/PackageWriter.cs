/*
 * Writes a replication package file for one transfer: a version string, the replication info, a
 * UInt32 size slot and a table of sixteen Int64 section offsets, followed by one body per object
 * kind. Values not yet known are written as zero placeholders. They are patched later by seeking
 * back, writing the value and seeking to the end again, so every section body is appended at the
 * end of the stream. The constructor lays out the header, SerializeReplicationPackage fills the
 * sections and Close patches the size; Cancel and DisposeWriter instead close and delete the file.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.LogWrapper;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace Codice.CM.Server.Serialization.Replication
{
    public class PackageWriter
    {
        /// <summary>
        /// FileMode.Create overwrites any package already at this path. The size slot pushed here
        /// sits at the bottom of mCountOffset and is popped only by WritePackageSize in Close, so
        /// every later PushCountOffset must be matched by a WriteCount before Close.
        /// </summary>
        public PackageWriter(System.Guid trId, ReplicationOperationInfo replInfo, int packageVersion)
        {
            mPackageVersion = packageVersion;

            string pkg = ServerPackageIO.GetPackageFile(trId, false);

            mFile = new System.IO.FileStream(
                pkg, System.IO.FileMode.Create);

            mWriter = new PlasticBinaryWriter(mFile);

            mWriter.WriteString(PackageConst.GetVersionString(packageVersion));

            WriteReplicationInfo(replInfo);

            PushCountOffset();

            // Reserves one Int64 offset slot per section in this order. Readers locate sections
            // through these offsets, so this order fixes the table layout, while
            // SerializeReplicationPackage decides the order of the bodies.
            AddIndexEntry(ObjectIndex.TreeNodes);
            AddIndexEntry(ObjectIndex.Branches);
            AddIndexEntry(ObjectIndex.Items);
            AddIndexEntry(ObjectIndex.Labels);
            AddIndexEntry(ObjectIndex.Links);
            AddIndexEntry(ObjectIndex.LinkReals);
            AddIndexEntry(ObjectIndex.RevisionMerges);
            AddIndexEntry(ObjectIndex.Changesets);
            AddIndexEntry(ObjectIndex.MoveReals);
            AddIndexEntry(ObjectIndex.Attributes);
            AddIndexEntry(ObjectIndex.AttributeReals);
            AddIndexEntry(ObjectIndex.ReviewComments);
            AddIndexEntry(ObjectIndex.Reviews);
            AddIndexEntry(ObjectIndex.ACLs);
            AddIndexEntry(ObjectIndex.SEIDs);
            AddIndexEntry(ObjectIndex.ReplicatedObjects);
        }

        /// <summary>
        /// Bodies are written in an order that differs from the index table: ReviewComments and
        /// Reviews come before Attributes, and SEIDs before ACLs. That is allowed because each
        /// Serialize method first stores its own start offset into the table. Calling a section
        /// twice would overwrite its offset with the later position.
        /// </summary>
        public void SerializeReplicationPackage(WritableReplicationMetadataPackage pkg)
        {
            SerializeTreeNodes(pkg.TreeNodes);
            SerializeBranches(pkg.Branches);
            SerializeItems(pkg.Items);
            SerializeLabels(pkg.Labels);
            SerializeLinks(pkg.Links);
            SerializeLinkReals(pkg.LinkReals);
            SerializeRevisionMerges(pkg.RevisionMerges);
            SerializeChangesets(pkg.Changesets);
            SerializeMoveReals(pkg.MoveReals);
            SerializeReviewComments(pkg.ReviewComments);
            SerializeReviews(pkg.Reviews);
            SerializeAttributes(pkg.Attributes);
            SerializeAttributeReals(pkg.AttributeReals);
            SerializeSEIDs(pkg.SEIDs);
            SerializeACLs(pkg.ACLs);
            SerializeReplicatedObjects(pkg.ReplicatedObjects);
        }

        /// <summary>
        /// Must run after all sections are written. WritePackageSize pops the top of the count
        /// stack, which is the size slot only if every tree-node count placeholder has already been
        /// popped.
        /// </summary>
        public void Close()
        {
            WritePackageSize();

            mWriter.Close();
            mFile.Close();

            mLog.DebugFormat("Closing package file {0}", mFile.Name);
        }

        /// <summary>
        /// Closes both streams and deletes the package file. mFile is cleared only after a
        /// successful delete, so a second call returns at once and GetFile then returns null. If
        /// the delete throws, the failure is only logged and mFile keeps its value.
        /// </summary>
        public void DisposeWriter()
        {
            if(mFile == null)
            {
                return;
            }

            mWriter.Close();
            mFile.Close();

            if (!System.IO.File.Exists(mFile.Name))
            {
                return;
            }

            try
            {
                System.IO.File.Delete(mFile.Name);
                mFile = null;
            }
            catch
            {
                mLog.Warn("Error deleting the fetched package");
            }
        }

        public void Cancel()
        {
            DisposeWriter();
        }

        /// <summary>
        /// Returns the package path, or null once DisposeWriter has deleted the file.
        /// </summary>
        public string GetFile()
        {            
            if (mFile == null)
            {
                return null;
            }

            mLog.DebugFormat("Retrieving file name {0}", mFile.Name);
            return mFile.Name;
        }

        /// <summary>
        /// Writes a UInt32 zero placeholder at the current end and pushes its offset; the matching
        /// WriteCount pops and overwrites it, last in first out.
        /// </summary>
        public void PushCountOffset()
        {
            mCountOffset.Push(mFile.Position);
            mWriter.WriteUInt32(0);
        }

        /// <summary>
        /// Pops the most recent placeholder, writes the count there and returns to the end so later
        /// writes append. The stack must not be empty, which the assertion checks.
        /// </summary>
        public void WriteCount(uint count)
        {
            CmAssert.AssertTrue(mCountOffset.Count > 0);

            mFile.Position = (long)mCountOffset.Pop();
            mWriter.WriteUInt32(count);
            mFile.Seek(0, System.IO.SeekOrigin.End);
        }

        /// <summary>
        /// Stores the current end position, where the section about to be written starts, into the
        /// slot reserved by AddIndexEntry. Example: if the Branches body begins at byte 4096, 4096
        /// goes as Int64 into the Branches slot and the position returns to the end. A section
        /// without a slot makes the dictionary lookup throw.
        /// </summary>
        public void WriteIndexEntry(ObjectIndex entry)
        {
            long currentPos = mFile.Position;
            mFile.Position = mIndex[entry];
            mWriter.WriteInt64(currentPos);
            mFile.Seek(0, System.IO.SeekOrigin.End);
        }

        /// <summary>
        /// Each list section has the same shape: its offset into the index, an Int32 count, then
        /// one record per element. A null list is written as count zero with no records, the same
        /// bytes as an empty list.
        /// </summary>
        public void SerializeACLs(System.Collections.IList acls)
        {
            WriteIndexEntry(ObjectIndex.ACLs);

            if (!WriteCount(acls))
            {
                return;
            }

            foreach (Acl acl in acls)
            {
                SerializedServerObjectManager.SerializeACL(acl, mWriter);
            }
        }

        public void SerializeAttributeReals(System.Collections.IList attributeReals)
        {
            WriteIndexEntry(ObjectIndex.AttributeReals);

            if (!WriteCount(attributeReals))
            {
                return;
            }

            foreach (ReplicatedAttributeRealization attributeReal in attributeReals)
            {
                mReplicator.SerializeReplicatedAttributeRealization(attributeReal, mWriter);
            }
        }

        public void SerializeAttributes(System.Collections.IList attributes)
        {
            WriteIndexEntry(ObjectIndex.Attributes);

            if(!WriteCount(attributes)) {
                return;
            }

            foreach (AttributeInfo attInfo in attributes)
            {
                mSerializator.SerializeAttributeInfo(attInfo, mWriter);
            }
        }

        public void SerializeReviews(System.Collections.IList reviews)
        {
            WriteIndexEntry(ObjectIndex.Reviews);

            if (!WriteCount(reviews))
            {
                return;
            }

            foreach (ReviewInfo info in reviews)
            {
                ReviewInfoSerialization.SerializeForReplicationPackage(info, mWriter);
            }
        }

        public void SerializeReviewComments(System.Collections.IList reviewComments)
        {
            WriteIndexEntry(ObjectIndex.ReviewComments);

            if (!WriteCount(reviewComments))
            {
                return;
            }

            foreach (ReviewCommentInfo info in reviewComments)
            {
                mSerializator.SerializeReviewCommentInfo(info, mWriter);
            }
        }

        public void SerializeBranches(System.Collections.IList branches)
        {
            WriteIndexEntry(ObjectIndex.Branches);

            if (!WriteCount(branches))
            {
                return;
            }

            foreach (BranchInfo branchInfo in branches)
            {
                mSerializator.SerializeBranchInfo(branchInfo, mWriter);
            }
        }

        public void SerializeChangesets(System.Collections.IList changesets)
        {
            WriteIndexEntry(ObjectIndex.Changesets);

            if (!WriteCount(changesets))
            {
                return;
            }

            foreach (ChangesetInfo changesetInfo in changesets)
            {
                mSerializator.SerializeChangesetInfo(changesetInfo, mWriter);
            }
        }

        public void SerializeItems(System.Collections.IList items)
        {
            WriteIndexEntry(ObjectIndex.Items);

            if (!WriteCount(items))
            {
                return;
            }

            foreach (ItemInfo itemInfo in items)
            {
                mSerializator.SerializeItemInfo(itemInfo, mWriter);
            }
        }

        public void SerializeLabels(System.Collections.IList labels)
        {
            WriteIndexEntry(ObjectIndex.Labels);

            if (!WriteCount(labels))
            {
                return;
            }

            foreach (MarkerInfo markerInfo in labels)
            {
                mSerializator.SerializeMarkerInfo(markerInfo, mWriter);
            }
        }

        public void SerializeLinkReals(System.Collections.IList linkReals)
        {
            WriteIndexEntry(ObjectIndex.LinkReals);

            if (!WriteCount(linkReals))
            {
                return;
            }

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                mReplicator.SerializeReplicatedLinkRealization(linkReal, mWriter);
            }
        }

        public void SerializeLinks(System.Collections.IList links)
        {
            WriteIndexEntry(ObjectIndex.Links);

            if (!WriteCount(links))
            {
                return;
            }

            foreach (LinkInfo linkInfo in links)
            {
                mSerializator.SerializeLinkInfo(linkInfo, mWriter);
            }
        }

        public void SerializeMoveReals(System.Collections.IList moveReals)
        {
            WriteIndexEntry(ObjectIndex.MoveReals);

            if (!WriteCount(moveReals))
            {
                return;
            }

            foreach (ReplicatedMoveRealization moveReal in moveReals)
            {
                mReplicator.SerializeReplicatedMoveRealization(moveReal, mWriter);
            }
        }

        public void SerializeRevisionMerges(System.Collections.IList revMerges)
        {
            WriteIndexEntry(ObjectIndex.RevisionMerges);

            if (!WriteCount(revMerges))
            {
                return;
            }

            foreach (ReplicatedRevisionMerge revMerge in revMerges)
            {
                mReplicator.SerializeReplicatedRevisionMerge(revMerge, mWriter);
            }
        }

        public void SerializeReplicatedObjects(List<ReplicatedObjectInfoPusher> replicatedObjects)
        {
            WriteIndexEntry(ObjectIndex.ReplicatedObjects);

            if (!WriteCount(replicatedObjects))
            {
                return;
            }

            foreach (ReplicatedObjectInfoPusher replicObjInfo in replicatedObjects)
            {
                mReplicator.SerializeReplicatedObjectInfoPusher(replicObjInfo, mWriter);
            }
        }

        /// <summary>
        /// Writes the revision record, then, for directories only, a UInt32 child count (zero
        /// included) and one flat entry per child from GetChildItemToSerialize; children's own
        /// subtrees are not visited here. Version 0 packages use hash option None and later
        /// versions use DoNotClone.
        /// </summary>
        public void SerializeTreeNode(TreeNode node)
        {
            mSerializator.SerializeRevisionInfo(
                node.RevInfo, false,
                mPackageVersion < 1 ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.DoNotClone,
                mWriter);

            if (node.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                return;
            }

            mWriter.WriteUInt32((uint)node.ChildrenCount);

            if(!node.HasChildren) {
                return;
            }

            foreach(TreeNode child in node.Children) {
                ChildItem serialChild = GetChildItemToSerialize(child);

                mChildSerializer.WriteChild(mWriter, serialChild);
            }
        }

        public void SerializeSEIDs(System.Collections.IList seids)
        {
            WriteIndexEntry(ObjectIndex.SEIDs);

            if (!WriteCount(seids))
            {
                return;
            }

            foreach (ReplicatedSEID seid in seids)
            {
                mReplicator.SerializeReplicatedSEID(seid, mWriter);
            }
        }

        /// <summary>
        /// Null writes a zero count and returns false, so the caller skips its loop. An empty list
        /// also writes zero but returns true, and the loop then does nothing.
        /// </summary>
        protected bool WriteCount(List<ReplicatedObjectInfoPusher> array)
        {
            if (array == null)
            {
                mWriter.WriteInt32(0);
                return false;
            }

            mWriter.WriteInt32(array.Count);

            return true;
        }

        /// <summary>
        /// Same encoding as the List overload, for the non-generic lists of the other sections.
        /// </summary>
        protected bool WriteCount(System.Collections.IList array)
        {
            if (array == null)
            {
                mWriter.WriteInt32(0);
                return false;
            }

            mWriter.WriteInt32(array.Count);

            return true;
        }

        /// <summary>
        /// Unlike other sections, the count here is a UInt32 placeholder pushed before the nodes
        /// and patched after them through the count stack. The push and pop are balanced, so the
        /// size slot stays at the bottom for Close.
        /// </summary>
        void SerializeTreeNodes(
            System.Collections.IList nodes)
        {
            WriteIndexEntry(ObjectIndex.TreeNodes);
            PushCountOffset();

            foreach (TreeNode node in nodes)
            {
                SerializeTreeNode(node);
            }

            WriteCount((uint)nodes.Count);
        }

        /// <summary>
        /// At Close the current position is the total file length. Example: a package ending at
        /// byte 200000 stores 200000 in the slot reserved by the constructor. The slot holds values
        /// only up to uint.MaxValue.
        /// </summary>
        void WritePackageSize()
        {
            long currentPosition = mFile.Position;
            mFile.Position = (long)mCountOffset.Pop();
            mWriter.WriteUInt32((uint)currentPosition);
            mFile.Seek(0, System.IO.SeekOrigin.End);
        }

        void WriteReplicationInfo(ReplicationOperationInfo replicationInfo)
        {
            ReplicationSourceInfoSerializer.SerializeReplicationInfo(
                mWriter, replicationInfo);
        }

        /// <summary>
        /// Reserves a zero Int64 slot and maps the section to its offset; Dictionary.Add throws if
        /// a section is added twice.
        /// </summary>
        void AddIndexEntry(ObjectIndex entry)
        {
            long pos = mFile.Position;
            mWriter.WriteInt64(0);
            mIndex.Add(entry, pos);
        }

        /// <summary>
        /// Every non-xlink child reuses the single mChildItemToReuse, so the returned object holds
        /// valid data only until the next call. SerializeTreeNode writes each one before requesting
        /// the next.
        /// </summary>
        ChildItem GetChildItemToSerialize(TreeNode child)
        {
            if(XlinkTreeNode.IsXlinkNode(child)) {
                return new ChildXlink(
                    XlinkTreeNode.GetXlink(child), -1, child.ItemFSProtection);
            }

            mChildItemToReuse.Name = child.Name;
            mChildItemToReuse.ItemFSProtection = child.ItemFSProtection;

            // Reference nodes take the revision id and directory flag from the reference itself;
            // other nodes take them from their RevInfo.
            if(ReferenceTreeNode.IsReference(child)) {
                ReferenceTreeNode refNode = (ReferenceTreeNode)child;
                mChildItemToReuse.FileRevisionId = refNode.RevId;
                mChildItemToReuse.IsDirectory = refNode.IsDirectory();
                return mChildItemToReuse;
            }

            mChildItemToReuse.FileRevisionId = child.RevInfo.Id;
            mChildItemToReuse.IsDirectory = child.RevInfo.Type == EnumRevisionType.enDirectory;
            return mChildItemToReuse;
        }

        System.IO.FileStream mFile;
        PlasticBinaryWriter mWriter;

        int mPackageVersion;

        SerializedObjectManager mSerializator =
            new SerializedObjectManager(null, false, false);
        ReplicationObjectManager mReplicator =
            new ReplicationObjectManager();

        /// <summary>
        /// Maps each section to the file offset of its Int64 slot in the index table.
        /// </summary>
        Dictionary<ObjectIndex, long> mIndex =
            new Dictionary<ObjectIndex, long>();

        ChildItemSerializer mChildSerializer =
            new ChildItemSerializer();

        /// <summary>
        /// Offsets of pending UInt32 placeholders, stored as boxed longs; the bottom entry is the
        /// package size slot.
        /// </summary>
        System.Collections.Stack mCountOffset = new System.Collections.Stack();

        ChildItem mChildItemToReuse = new ChildItem();

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
