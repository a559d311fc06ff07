/*
 * Writes a tree of changed workspace nodes to the binary protocol and rebuilds it on the other
 * side. Nodes are written depth-first, parent before children, each with its fields followed by a
 * child count. Revision owners are collected into a shared table that is written once after the
 * whole tree. Reading walks the same order, then links moved nodes together and swaps owner
 * placeholders for entries from the table, which is why both steps wait until the full tree has
 * been read.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static Codice.CM.Common.SerializeHashInfo;
using Codice.CM.Common.Tree;
namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class WorkspaceTreeChangedNodeSerializer
    {
        public static void Serialize(
                WorkspaceTreeChangedNode tree,
                bool includeRevGuids,
                Options hashInfoSerializationOptions,
                PlasticBinaryWriter bw)
        {
            // One cache and one serializer are shared by the whole recursion, so an owner repeated
            // across nodes uses the same table entry.
            Dictionary<SEID, short> cachedSEIDs = new Dictionary<SEID, short>();
            SerializedObjectManager serializator =
                new SerializedObjectManager(cachedSEIDs, true, true);

            SerializeWorkspaceTreeChangedNode(tree, includeRevGuids,
                hashInfoSerializationOptions, serializator, bw);

            SerializeSeids.SerializeSeidIndexCache(cachedSEIDs, bw);
        }

        static void SerializeWorkspaceTreeChangedNode(
            WorkspaceTreeChangedNode node,
            bool includeRevGuids,
            Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            // The status byte also signals whether an xlink record follows, since the reader has
            // no other flag for it.
            writer.WriteByte(GetStatusToSerialize(node));
            writer.WriteString(node.Name == null ? string.Empty : node.Name);
            writer.WriteInt32(node.ItemFSProtection);
            writer.WriteInt32(node.ReplacedFsProtection);

            serializator.SerializeRevisionInfo(node.RevInfo, includeRevGuids,
                hashInfoSerializationOptions, writer);
            serializator.SerializeRevisionInfo(node.ReplacedRevInfo, includeRevGuids,
                hashInfoSerializationOptions, writer);

            writer.WriteBool(node.CheckedOut);

            // Written only for xlink nodes, matching the xlink variant of the status byte that the
            // reader checks.
            if (node.Xlink != null)
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);

            uint childrenCount = (uint)node.ChildrenCount;
            writer.WriteUInt32(childrenCount);

            // A leaf writes count 0 and nothing else, so the reader stops at that count.
            if (childrenCount == 0)
                return;

            foreach (WorkspaceTreeChangedNode childNode in node.Children)
                SerializeWorkspaceTreeChangedNode(childNode, includeRevGuids,
                    hashInfoSerializationOptions, serializator, writer);
        }

        internal static WorkspaceTreeChangedNode Deserialize(
                bool includeRevGuids,
                Options hashInfoSerializationOptions,
                PlasticBinaryReader br)
        {
            Dictionary<SEID, short> cachedSEIDs = new Dictionary<SEID, short>();
            SerializedObjectManager serializator =
                new SerializedObjectManager(cachedSEIDs, true, true);

            // Collects moved nodes during the walk; their references are resolved only after every
            // node exists.
            MovedReferencesBuilder brBuilder = new MovedReferencesBuilder();

            WorkspaceTreeChangedNode result = DeserializeWorkspaceTreeChangedNode(
                    includeRevGuids, hashInfoSerializationOptions, br, serializator, brBuilder);

            brBuilder.ResolveMoveReferences();

            // The owner table sits after the whole tree, so it is read only once the recursion has
            // consumed every node.
            SEID[] deserializedSeids = SerializeSeids.DeserializeSeidArray(br);

            ResolveFieldDependencies(result, deserializedSeids);

            return result;
        }

        static WorkspaceTreeChangedNode DeserializeWorkspaceTreeChangedNode(
                bool includeRevGuids,
                Options hashInfoSerializationOptions,
                PlasticBinaryReader reader,
                SerializedObjectManager serializator,
                MovedReferencesBuilder movedRefsBuilder)
        {
            WorkspaceTreeChangedNode node = new WorkspaceTreeChangedNode();

            bool bXlink;
            node.Status = GetSerializedStatus(reader.ReadByte(), out bXlink);

            node.Name = reader.ReadString();
            node.ItemFSProtection = reader.ReadInt32();
            // Field order here must match the writer exactly; reading one field out of place
            // shifts every later field and child.
            node.SetAsReplacedFsProtection(reader.ReadInt32());

            node.RevInfo = serializator.DeserializeRevisionInfo(
                includeRevGuids, hashInfoSerializationOptions, reader);

            node.SetAsReplaced(
                serializator.DeserializeRevisionInfo(
                    includeRevGuids, hashInfoSerializationOptions, reader));

            node.CheckedOut = reader.ReadBoolean();

            if (bXlink)
                node.Xlink = SerializedObjectManager.DeserializeXlink(reader);

            // Only moved nodes are registered with the builder, for resolution after the whole
            // tree is read.
            if (node.Moved)
                movedRefsBuilder.CheckChangedNode(node);

            uint childrenCount = reader.ReadUInt32();

            if (childrenCount == 0)
                return node;

            // Child storage is sized from the stream count before the children are read in stream
            // order.
            node.InitChildrenWithKnownSize((int)childrenCount);

            for (int i = 0; i < childrenCount; i++)
            {
                node.AddChildWithoutChecks(DeserializeWorkspaceTreeChangedNode(
                    includeRevGuids, hashInfoSerializationOptions, reader,
                    serializator, movedRefsBuilder));
            }

            return node;
        }

        /// <summary>
        /// Non-xlink nodes write their plain status. Xlink nodes map Normal, Added and Deleted to
        /// separate byte codes, and any other status throws; for example, an added xlink writes 202
        /// instead of the Added value.
        /// </summary>
        static byte GetStatusToSerialize(WorkspaceTreeChangedNode node)
        {
            if (node.Xlink == null)
                return (byte)node.Status;

            switch(node.Status)
            {
                case TreeNodeStatus.Normal:
                    return (byte)TreeSerializedNodeStatus.NormalXlink;

                case TreeNodeStatus.Added:
                    return (byte)TreeSerializedNodeStatus.AddedXlink;

                case TreeNodeStatus.Deleted:
                    return (byte)TreeSerializedNodeStatus.DeletedXlink;

                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                            node.Status.ToString()));
            }
        }

        static TreeNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            // A byte that is a defined TreeNodeStatus value is read as a plain node. The xlink
            // codes must therefore stay outside that enum's values, or xlink nodes would be
            // misread and their xlink record left unread.
            bool bDefined = Enum.IsDefined(typeof(TreeNodeStatus), bstatus);
            if (bDefined)
            {
                bXlink = false;
                return (TreeNodeStatus)bstatus;
            }

            TreeSerializedNodeStatus serializableStatus =
                (TreeSerializedNodeStatus)bstatus;

            bXlink = true;

            switch (serializableStatus)
            {
                case TreeSerializedNodeStatus.NormalXlink:
                    return TreeNodeStatus.Normal;

                case TreeSerializedNodeStatus.AddedXlink:
                    return TreeNodeStatus.Added;

                case TreeSerializedNodeStatus.DeletedXlink:
                    return TreeNodeStatus.Deleted;

                // Any other byte that is not a defined status throws, so an unknown status stops
                // the read.
                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                            serializableStatus.ToString()));
            }
        }

        /// <summary>
        /// Only revision owners are resolved here; both the current and the replaced revision of
        /// every node in the tree are visited.
        /// </summary>
        static void ResolveFieldDependencies(WorkspaceTreeChangedNode node, SEID[] seids)
        {
            ResolveRevisionOwner(node.RevInfo, seids);
            ResolveRevisionOwner(node.ReplacedRevInfo, seids);

            if (!node.HasChildren)
                return;

            foreach (WorkspaceTreeChangedNode childNode in node.Children)
            {
                ResolveFieldDependencies(childNode, seids);
            }
        }

        static void ResolveRevisionOwner(RevisionInfo revInfo, SEID[] seids)
        {
            // A node may lack a revision, in which case there is nothing to resolve.
            if (revInfo == null)
                return;

            revInfo.Owner = SerializeSeids.ResolveSeidField(revInfo.Owner, seids);
        }

        /// <summary>
        /// Byte codes used on the wire for xlink nodes. They are never assigned to a node's status
        /// in memory.
        /// </summary>
        enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203
        }
    }
}
