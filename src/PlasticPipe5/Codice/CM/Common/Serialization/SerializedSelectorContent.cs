/*
 * Converts two kinds of tree packages to and from a binary stream: a selector content tree tagged
 * with a changeset id, and a tree of changed nodes that can optionally carry checkin data. Both
 * writers put the repository id first, then the tree, then a table of security identifiers that a
 * SerializedObjectManager fills while the tree is written. Both readers read that SEID array after
 * the tree and use it to resolve node field dependencies. The changed-node reader builds its nodes
 * through a static creator, which must be set with SetNodeCreator before Deserialize. It gathers
 * moved nodes while reading, so their references are linked only once the whole tree is in memory.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

using PlasticPipe5.Codice.LogWrapper;
using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    /// <summary>
    /// Packs a SelectorContent, its changeset id and its repository id into one stream record.
    /// </summary>
    [Serializable]
    public class SerializedSelectorContent : SerializationBase
    {
        protected SerializedSelectorContent(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedSelectorContent(long repId, SelectorContent data)
        {
            mData = data;
            mRepId = repId;
        }

        public SelectorContent Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null content is written as a lone -1 short with nothing after it, and Deserialize
            // turns that marker back into null data.
            if (mData == null)
            {
                bw.WriteShort(-1);
                return;
            }

            // A 0 marker means the repository id, changeset id, tree and SEID table follow in that
            // order.
            bw.WriteShort(0);

            // The hashtable is filled while tree nodes are written and is written after the tree,
            // so it must stay last; the reader expects the SEID array at the end.
            Hashtable seidHashtable = new Hashtable();
            //false, for the moment, we doesn't support certificates into diffs
            SerializedObjectManager serializator = new SerializedObjectManager(seidHashtable,false,true);

            SerializationHelper helper = new SerializationHelper();

            bw.WriteLong(mRepId);
            bw.WriteLong(mData.ChangesetId);

            SerializedTreeNode.SerializeTreeNode(mData.Tree, serializator, bw);

            helper.SerializeSEIDHashtable(seidHashtable, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // The short-circuit reads the marker only when a reader exists; the Int16 read matches
            // the WriteShort used by Serialize.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            // TickCount is in milliseconds, so the difference logged at the end is the elapsed
            // read time.
            int tick = System.Environment.TickCount;

            Hashtable seidHashtable = new Hashtable();

            //false, for the moment, we doesn't support certificates into diffs
            SerializedObjectManager serializator = new SerializedObjectManager(seidHashtable,false,true);

            SerializationHelper helper = new SerializationHelper();

            mRepId = br.ReadInt64();

            mData = new SelectorContent();
            mData.ChangesetId = br.ReadInt64();

            mData.Tree = SerializedTreeNode.DeserializeTreeNode(br, serializator);

            // The SEIDs come after the tree in the stream, so tree fields can only be resolved
            // against them once the whole tree has been read.
            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(br);

            SerializedTreeNode.ResolveFieldDependencies(mData.Tree, seidArray, mRepId, helper);

            mLog.InfoFormat("Time selector content package {0} ms", System.Environment.TickCount - tick);
        }

        SelectorContent mData;
        long mRepId;
    }

    /// <summary>
    /// Packs a ChangedNode tree and its repository id, optionally with per-node checkin data, into
    /// one stream record.
    /// </summary>
    [Serializable]
    public class SerializedTreeChangedNode : SerializationBase
    {
        protected SerializedTreeChangedNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The creator is static, so one creator serves every instance, and Deserialize asserts it
        /// is set.
        /// </summary>
        public static void SetNodeCreator(ITreeChangedNodeCreator creator)
        {
            mNodeCreator = creator;
        }

        public SerializedTreeChangedNode(long repId, ChangedNode data, bool bHashCheckInData)
        {
            mData = data;
            mRepId = repId;
            mbHashCheckInData = bHashCheckInData;
        }

        public ChangedNode Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null data writes nothing at all, with no marker, unlike SerializedSelectorContent.
            if (mData == null)
                return;

            Hashtable seidHashtable = new Hashtable();
            //false, for the moment, we doesn't support certificates into diffs
            SerializedObjectManager serializator = new SerializedObjectManager(seidHashtable, false, true);

            SerializationHelper helper = new SerializationHelper();

            bw.WriteLong(mRepId);

            // The flag is written before the tree so the reader knows whether every node in it
            // carries a checkin data block.
            bw.WriteBool(mbHashCheckInData);

            SerializeTreeChangedNode(mData, serializator, bw);

            helper.SerializeSEIDHashtable(seidHashtable, bw);
        }

        /// <summary>
        /// Writes the tree depth-first: a status byte, then either the xlink and optional checkin
        /// data, with no children, or the fields, checked-out flag, optional checkin data, child
        /// count and each child in turn. DeserializeTreeChangedNode reads the same order, so the
        /// two must change together.
        /// </summary>
        void SerializeTreeChangedNode(ChangedNode node, SerializedObjectManager serializator, PlasticBinaryWriter writer)
        {
            writer.WriteByte(GetStatusToSerialize(node));

            if (node.Xlinked)
            {
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);

                if (mbHashCheckInData)
                    SerializeCheckinData(node.CheckinData, writer);

                return;
            }

            SerializedTreeNode.SerializeFields(node, serializator, writer);
            writer.WriteBool(node.CheckedOut);

            if (mbHashCheckInData)
                SerializeCheckinData(node.CheckinData, writer);

            uint childrenCont = (uint)node.ChildrenCount;
            writer.WriteUint(childrenCont);

            // With a zero count nothing more is written and the reader loops zero times.
            if (childrenCont == 0)
                return;

            foreach (ChangedNode child in node.Children)
                SerializeTreeChangedNode(child, serializator, writer);
        }

        void SerializeCheckinData(CheckinItemData ciData, PlasticBinaryWriter writer)
        {
            // A missing checkin block is written as only the sentinel in the NewId slot, and
            // DeserializeCheckinItemData returns null when it reads that value.
            if (ciData == null)
            {
                writer.WriteLong(NEW_ID_FOR_NULL_CHECKIN_DATA);
                return;
            }

            writer.WriteLong(ciData.NewId);
            writer.WriteString(ciData.Hash);
            writer.WriteLong(ciData.Size);
            writer.WriteInt(ciData.ItemFSProtection);

            // The type is narrowed to a short here and widened back from Int16 on read.
            writer.WriteShort((short)ciData.Type);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            CmAssert.AssertTrue(mNodeCreator != null);

            if (br == null)
            {
                mData = null;
                return;
            }

            int tick = System.Environment.TickCount;

            Hashtable seidHashtable = new Hashtable();

            //false, for the moment, we doesn't support certificates into diffs
            SerializedObjectManager serializator = new SerializedObjectManager(seidHashtable, false, true);

            SerializationHelper helper = new SerializationHelper();

            // The builder sees every non-xlink node through CheckChangedNode during the recursion.
            // ResolveMoveReferences runs after the full tree is built, so every collected node is
            // available when references are linked.
            MovedReferencesBuilder movedRefsBuilder = new MovedReferencesBuilder();

            mRepId = br.ReadInt64();

            mbHashCheckInData = br.ReadBoolean();

            mData = DeserializeTreeChangedNode(br, serializator, movedRefsBuilder);

            movedRefsBuilder.ResolveMoveReferences();

            SEID[] seidArray = SerializedSecurityObjectManager.DeserializeSEIDArray(br);

            SerializedTreeNode.ResolveFieldDependencies(mData, seidArray, mRepId, helper);

            mLog.InfoFormat("Time deserializing TreeChangedNode package {0} ms", System.Environment.TickCount - tick);
        }

        ChangedNode DeserializeTreeChangedNode(PlasticBinaryReader reader, SerializedObjectManager serializator, MovedReferencesBuilder movedRefsBuilder)
        {
            bool bXlink;
            // The status byte also says whether the node is an xlink, because xlink statuses use
            // their own byte codes.
            TreeNodeStatus status = GetSerializedStatus(reader.ReadByte(), out bXlink);

            if (bXlink)
            {
                Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);
                // Xlink nodes take their name from the xlink, have no revision info, and never
                // have children read.
                ChangedNode node = mNodeCreator.CreateTreeChangedNode(xlink.Name, null, status);

                node.Xlink = xlink;
                
                if (mbHashCheckInData)
                    node.CheckinData = DeserializeCheckinItemData(reader);

                return node;
            }

            // These three reads mirror what SerializedTreeNode.SerializeFields writes for a node.
            string name = reader.ReadString();
            int fsProtection = reader.ReadInt32();
            RevisionInfo revInfo = (RevisionInfo)serializator.DeserializeRevisionInfo(reader);

            ChangedNode retNode = null;
            // Only the two move statuses get a node from CreateTreeMovedNode; every other status
            // uses CreateTreeChangedNode.
            if (status == TreeNodeStatus.MovedSrc || status == TreeNodeStatus.MovedDst)
            {
                retNode = mNodeCreator.CreateTreeMovedNode(name, revInfo, status);
            }
            else
            {
                retNode = mNodeCreator.CreateTreeChangedNode(name, revInfo, status);
            }

            retNode.ItemFSProtection = fsProtection;

            movedRefsBuilder.CheckChangedNode(retNode);

            retNode.CheckedOut = reader.ReadBoolean();

            if (mbHashCheckInData)
                retNode.CheckinData = DeserializeCheckinItemData(reader);

            uint numChildren = reader.ReadUInt32();

            // Each child's whole subtree is read before the next sibling, matching the depth-first
            // write.
            for (int i = 0; i < numChildren; i++)
                retNode.AddChildWithoutChecks(DeserializeTreeChangedNode(reader, serializator, movedRefsBuilder));

            return retNode;
        }

        CheckinItemData DeserializeCheckinItemData(PlasticBinaryReader reader)
        {
            long newid = reader.ReadInt64();

            // The sentinel stands for null data, so none of the remaining fields are read.
            if (newid == NEW_ID_FOR_NULL_CHECKIN_DATA)
                return null;

            CheckinItemData ciData = new CheckinItemData();

            ciData.NewId = newid;
            ciData.Hash = reader.ReadString();
            ciData.Size = reader.ReadInt64();
            ciData.ItemFSProtection = reader.ReadInt32();

            ciData.Type = (EnumRevisionType)reader.ReadInt16();

            return ciData;
        }

        /// <summary>
        /// A node without an xlink writes its TreeNodeStatus as a byte. An xlinked node is remapped
        /// to 201–203; for example, Added becomes 202. Any other xlink status throws
        /// NotImplementedException.
        /// </summary>
        byte GetStatusToSerialize(ChangedNode node)
        {
            byte bstatus;

            if (node.Xlink == null)
            {
                //In this case the I will use the status set in node
                bstatus = (byte)node.Status;
            }
            else
            {
                //That's an Xlinked node, so the path should be
                //normal node->NormalXlink
                //added node->AddedXlink
                //deleted node->DeletedXlink
                switch (node.Status)
                {
                    case TreeNodeStatus.Normal:
                        bstatus = (byte)TreeSerializedNodeStatus.NormalXlink;
                        break;
                    case TreeNodeStatus.Added:
                        bstatus = (byte)TreeSerializedNodeStatus.AddedXlink;
                        break;
                    case TreeNodeStatus.Deleted:
                        bstatus = (byte)TreeSerializedNodeStatus.DeletedXlink;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("The status {0} is not supported for xlinks", node.Status.ToString()));
                }
            }

            return bstatus;
        }

        TreeNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            // A byte that is a defined TreeNodeStatus is a plain node. Any other byte is treated
            // as an xlink code; for example, 203 gives Deleted with bXlink true. An unknown code
            // throws.
            bool bUsedStatus = Enum.IsDefined(typeof(TreeNodeStatus), bstatus);

            TreeNodeStatus retStatus;

            if (bUsedStatus)
            {
                bXlink = false;
                retStatus = (TreeNodeStatus)bstatus;
            }
            else
            {
                TreeSerializedNodeStatus statusXlink = (TreeSerializedNodeStatus)bstatus;
                bXlink = true;
                switch (statusXlink)
                {
                    case TreeSerializedNodeStatus.NormalXlink:
                        retStatus = TreeNodeStatus.Normal;
                        break;
                    case TreeSerializedNodeStatus.AddedXlink:
                        retStatus = TreeNodeStatus.Added;
                        break;
                    case TreeSerializedNodeStatus.DeletedXlink:
                        retStatus = TreeNodeStatus.Deleted;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("The status {0} is not supported for xlinks", statusXlink.ToString()));
                }
            }

            return retStatus;
        }

        /// <summary>
        /// Lets the host decide which concrete ChangedNode types the reader creates.
        /// </summary>
        public interface ITreeChangedNodeCreator
        {
            ChangedNode CreateTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status);
            ChangedNode CreateTreeMovedNode(string name, RevisionInfo revInfo, TreeNodeStatus status);
        }

        /// <summary>
        /// Value written in the NewId slot to mark absent checkin data.
        /// </summary>
        const long NEW_ID_FOR_NULL_CHECKIN_DATA = -5L;

        /// <summary>
        /// Decoding relies on these values not also being defined in TreeNodeStatus.
        /// </summary>
        enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203
        }

        static ITreeChangedNodeCreator mNodeCreator = null;

        long mRepId;
        ChangedNode mData = null;
        /// <summary>
        /// Set by the constructor when writing and replaced by the value read from the stream when
        /// reading.
        /// </summary>
        bool mbHashCheckInData = false;
    }
}
