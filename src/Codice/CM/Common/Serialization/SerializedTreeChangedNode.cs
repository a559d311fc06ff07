/*
 * Serializes a tree of changed nodes, optionally with per-node check-in data, and rebuilds it. The
 * stream holds the repository id, a check-in data flag, the nodes in depth-first pre-order, and
 * then the SEID table. Nodes are created through a static creator that SetNodeCreator must install
 * before any Deserialize. While reading, moved nodes are collected in a MovedReferencesBuilder and
 * linked only after the whole tree is read. SEID owners and other field dependencies are resolved
 * last, after the trailing SEID table has been read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    internal class SerializedTreeChangedNode : SerializationBase
    {
        /// <summary>
        /// Lets the caller decide which ChangedNode implementation is built during deserialization.
        /// </summary>
        internal interface ITreeChangedNodeCreator
        {
            ChangedNode CreateTreeChangedNode(
                string name,
                RevisionInfo revInfo,
                TreeNodeStatus status);
        }

        internal static void SetNodeCreator(ITreeChangedNodeCreator creator)
        {
            mNodeCreator = creator;
        }

        internal ChangedNode Data { get { return mData; } }

        internal SerializedTreeChangedNode(
            RepId repId, ChangedNode data, bool bHasCheckInData,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mRepId = repId;
            mData = data;
            mbHasCheckInData = bHasCheckInData;
            mbIncludeRevGuids = bIncludeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        internal void InitializeForMemorySerialization()
        {
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // With no data nothing is written at all, not even the repository id.
            if (mData == null)
                return;

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            SerializedObjectManager serializator = new SerializedObjectManager(
                seidIndex, false, true);

            SerializedObjectManager.SerializeRepId(mRepId, bw);

            bw.WriteBool(mbHasCheckInData);

            SerializeTreeChangedNode(mData, serializator, bw);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, bw);
        }

        void SerializeTreeChangedNode(
            ChangedNode node,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            // Xlink nodes get status bytes 201 to 203 instead of their plain status, and this is
            // how the reader recognises them.
            writer.WriteByte(GetStatusToSerialize(node));

            // An xlink node is written as its status, its xlink and optional check-in data only.
            // No regular fields or children are written, and the reader returns it without reading
            // any.
            if (node.Xlinked)
            {
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);

                if (mbHasCheckInData)
                    SerializeCheckinData(node.CheckinData, writer);

                return;
            }

            SerializedTreeNode.SerializeFields(node, mbIncludeRevGuids,
                mHashInfoSerializationOptions, serializator, writer);

            writer.WriteBool(node.CheckedOut);

            if (mbHasCheckInData)
                SerializeCheckinData(node.CheckinData, writer);

            uint numberOfChildren = (uint)node.ChildrenCount;
            // The child count comes before the children so the reader knows how many recursive
            // reads to make.
            writer.WriteUInt32(numberOfChildren);
            if (numberOfChildren == 0)
                return;

            foreach (ChangedNode child in node.Children)
            {
                SerializeTreeChangedNode(child, serializator, writer);
            }
        }

        void SerializeCheckinData(
            CheckinItemData ciData, PlasticBinaryWriter writer)
        {
            // A null record is written as only the Int64 -5 in the NewId slot.
            if (ciData == null)
            {
                writer.WriteInt64(NEW_ID_FOR_NULL_CHECKIN_DATA);
                return;
            }

            writer.WriteInt64(ciData.NewId);
            SerializeHashInfo.Serialize(
                ciData.Hash, mHashInfoSerializationOptions, writer);
            writer.WriteInt64(ciData.Size);
            writer.WriteInt32(ciData.ItemFSProtection);
            writer.WriteInt16((short)ciData.Type);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // The creator is static and shared by all instances, so SetNodeCreator must already
            // have been called.
            CmAssert.AssertTrue(mNodeCreator != null);

            if (br == null)
            {
                mData = null;
                return;
            }

            int t0 = System.Environment.TickCount;

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            SerializedObjectManager serializator = new SerializedObjectManager(
                seidIndex, false, true);

            MovedReferencesBuilder movedRefsBuilder = new MovedReferencesBuilder();

            mRepId = SerializedObjectManager.DeserializeRepId(br);

            // This flag read from the stream, not the value passed to the constructor, decides
            // whether check-in data is read for each node.
            mbHasCheckInData = br.ReadBoolean();

            mData = DeserializeTreeChangedNode(br, serializator, movedRefsBuilder);

            // This runs only after the full tree is read, because a move destination can appear
            // after its source in pre-order.
            movedRefsBuilder.ResolveMoveReferences();

            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);

            // Owners read inside the nodes can only be resolved now, once the SEID table at the
            // end of the stream has been read.
            SerializedTreeNode.ResolveFieldDependencies(mData, seids, mRepId);

            mLog.InfoFormat("Time deserializing TreeChangedNode package {0} ms",
                System.Environment.TickCount - t0);
        }

        ChangedNode DeserializeTreeChangedNode(
            PlasticBinaryReader reader,
            SerializedObjectManager serializator,
            MovedReferencesBuilder movedRefsBuilder)
        {
            ChangedNode changedNode = null;

            bool bXlink;
            TreeNodeStatus status = GetSerializedStatus(
                reader.ReadByte(), out bXlink);

            if (bXlink)
            {
                Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);

                ChangedNode nodeXlink = mNodeCreator.CreateTreeChangedNode(
                    xlink.Name, null, status);
                nodeXlink.Xlink = xlink;

                if (mbHasCheckInData)
                    nodeXlink.CheckinData = DeserializeCheckinItemData(reader);

                return nodeXlink;
            }

            string name;
            int protection;
            RevisionInfo revInfo;

            // A non-xlink node is read as name, Int32 protection and revision info, in that order;
            // the writing side must produce them the same way.
            name = reader.ReadString();
            protection = reader.ReadInt32();

            revInfo = serializator.DeserializeRevisionInfo(
                mbIncludeRevGuids, mHashInfoSerializationOptions, reader);

            changedNode = mNodeCreator.CreateTreeChangedNode(
                name, revInfo, status);
            // Moved nodes are registered so that their two ends can be linked once the whole tree
            // is read.
            if (changedNode.Moved)
                movedRefsBuilder.CheckChangedNode(changedNode);

            changedNode.ItemFSProtection = protection;
            changedNode.CheckedOut = reader.ReadBoolean();

            if (mbHasCheckInData)
                changedNode.CheckinData = DeserializeCheckinItemData(reader);

            uint numberOfChildren = reader.ReadUInt32();
            for (ulong i = 0; i < numberOfChildren; i++)
            {
                // Children are read recursively and appended in stream order without checks.
                changedNode.AddChildWithoutChecks(
                    DeserializeTreeChangedNode(
                        reader, serializator, movedRefsBuilder));
            }

            return changedNode;
        }

        CheckinItemData DeserializeCheckinItemData(PlasticBinaryReader reader)
        {
            long newSize = reader.ReadInt64();

            // -5 in the NewId slot marks null check-in data, and nothing more is read for it.
            if (newSize == NEW_ID_FOR_NULL_CHECKIN_DATA)
                return null;

            CheckinItemData result = new CheckinItemData();

            result.NewId = newSize;
            result.Hash = SerializeHashInfo.Deserialize(
                mHashInfoSerializationOptions, reader);
            result.Size = reader.ReadInt64();
            result.ItemFSProtection = reader.ReadInt32();
            result.Type = (EnumRevisionType)reader.ReadInt16();

            return result;
        }

        byte GetStatusToSerialize(ChangedNode node)
        {
            // A node without an xlink writes its TreeNodeStatus value directly as the byte.
            if (node.Xlink == null)
                return (byte)node.Status;

            // Only Normal, Added and Deleted can be encoded for xlinks, and any other status
            // throws.
            switch (node.Status)
            {
                case TreeNodeStatus.Normal:
                    return (byte)TreeSerializedNodeStatus.NormalXlink;
                case TreeNodeStatus.Added:
                    return (byte)TreeSerializedNodeStatus.AddedXlink;
                case TreeNodeStatus.Deleted:
                    return (byte)TreeSerializedNodeStatus.DeletedXlink;
                default:
                    throw new System.NotImplementedException(
                        string.Format(
                            "The status {0} is not supported for xlinks",
                            node.Status.ToString()));
            }
        }

        TreeNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            // A byte that is a defined TreeNodeStatus value means a plain node, and anything else
            // is treated as an xlink code. For example, a byte of 202 that TreeNodeStatus does not
            // define decodes to Added with bXlink set to true.
            bool bIsStandardStatus = Enum.IsDefined(
                typeof(TreeNodeStatus), bstatus);

            if (bIsStandardStatus)
            {
                bXlink = false;
                return (TreeNodeStatus)bstatus;
            }

            TreeSerializedNodeStatus nodeSerializedStatus =
                (TreeSerializedNodeStatus)bstatus;

            bXlink = true;

            switch (nodeSerializedStatus)
            {
                case TreeSerializedNodeStatus.NormalXlink:
                    return TreeNodeStatus.Normal;
                case TreeSerializedNodeStatus.AddedXlink:
                    return TreeNodeStatus.Added;
                case TreeSerializedNodeStatus.DeletedXlink:
                    return TreeNodeStatus.Deleted;
                default:
                    throw new System.NotImplementedException(
                        string.Format(
                            "The status {0} is not supported for xlinks",
                            nodeSerializedStatus.ToString()));
            }
        }

        /// <summary>
        /// Byte codes written for xlink nodes; each one maps back to a plain status when read.
        /// </summary>
        enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203
        };

        /// <summary>
        /// Written in the NewId slot when check-in data is null.
        /// </summary>
        const long NEW_ID_FOR_NULL_CHECKIN_DATA = -5;

        readonly bool mbIncludeRevGuids;

        RepId mRepId;
        ChangedNode mData;
        bool mbHasCheckInData;

        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;

        static ITreeChangedNodeCreator mNodeCreator;
    }
}
