/*
 * Writes a TreeNode hierarchy to a binary stream and rebuilds it, marking each node's kind with a
 * prefix on its stored name. On write, Serialize emits a marker, then SerializeTreeNode walks the
 * tree depth-first, writing each node's fields, any reference or xlink data and its child count
 * before its children. SEIDs met along the way go into a dictionary shared with the
 * SerializedObjectManager and are written as one table at the end. On read, DeserializeTreeNode
 * mirrors that order and InstanceTreeNode uses the name prefix to pick the node class.
 * ResolveOwners then maps each revision's owner through the table, which is only possible after
 * the whole tree is read because the table comes last.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Holds one tree root, which may be null, and the revision flags used both when writing and
    /// when reading.
    /// </summary>
    public class SerializedTreeNode : SerializationBase
    {
        public SerializedTreeNode(
            TreeNode data,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;
            mbIncludeRevGuids = bIncludeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public TreeNode Data 
        { 
            get { return mData; } 
        }

        /// <summary>
        /// Layout: a short marker (-1 for no tree, 0 otherwise), the node tree
        /// depth-first with the repository of each revision, then the SEID table
        /// gathered while writing the tree. Deserialize must read these parts in the
        /// same order.
        /// </summary>
        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null tree is written as the -1 marker alone, with no SEID table after it, and
            // Deserialize stops right after reading that marker.
            if (mData == null)
            {
                bw.WriteInt16(-1);
                return;
            }

            bw.WriteInt16(0);

            // The table is rebuilt for every tree, so indexes start at 0 in each package.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            // The manager gets the same dictionary that is written after the tree, so anything it
            // adds while writing revision info ends up in that table.
            SerializedObjectManager serializatorManager =
                new SerializedObjectManager(seidIndex, true, true);

            SerializeTreeNode(
                mData, mbIncludeRevGuids, mHashInfoSerializationOptions,
                serializatorManager, bw);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, bw);
        }

        internal static void SerializeTreeNode(
            TreeNode node,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            // GetNodeType checks xlink before reference, so a node that passes both tests is
            // written as an xlink.
            TreeNodeType type = GetNodeType(node);

            SerializeFields(
                node, type, bIncludeRevGuids, hashInfoSerializationOptions,
                serializator, writer);

            // Kind data follows the revision info: for a reference, the revision id as Int64 and
            // then the revision type as one byte, which InstanceTreeNode reads back in this order.
            if (type == TreeNodeType.Reference)
            {
                writer.WriteInt64(((ReferenceTreeNode)node).RevId);

                writer.WriteByte((byte)((ReferenceTreeNode)node).RevType);
            }

            if (type == TreeNodeType.Xlink)
                SerializedObjectManager.SerializeXlink(XlinkTreeNode.GetXlink(node), writer);
                
            // The count comes before the children so the reader knows how many recursive reads to
            // make; a leaf writes 0 and stops here.
            uint childrenCount = (uint)node.ChildrenCount;

            writer.WriteUInt32(childrenCount);

            if (childrenCount == 0)
                return;

            foreach (TreeNode child in node.Children)
            {
                SerializeTreeNode(
                    child, bIncludeRevGuids, hashInfoSerializationOptions,
                    serializator, writer);
            }
        }

        /// <summary>
        /// Null or empty names become empty here; only name, protection and revision info are
        /// written, with no kind data and no children.
        /// </summary>
        internal static void SerializeFields(
            TreeNode node,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string name = string.IsNullOrEmpty(node.Name) ?
                string.Empty : node.Name;

            SerializeFields(
                name, node.RevInfo, node.ItemFSProtection,
                bIncludeRevGuids, hashInfoSerializationOptions, serializator, writer);
        }

        /// <summary>
        /// Writes the name with its kind prefix. The overload above writes the bare name.
        /// </summary>
        static void SerializeFields(
            TreeNode node,
            TreeNodeType type,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string name = node.Name;

            if (name == null)
                name = string.Empty;

            // Example: a reference node named foo is stored as REF_PREFFIX followed by foo, and
            // the reader checks StartsWith and strips the prefix length to get foo back.
            if (type == TreeNodeType.Xlink)
                name = AppendPreffix(name, XLINK_PREFFIX);

            if (type == TreeNodeType.Reference)
                name = AppendPreffix(name, REF_PREFFIX);

            SerializeFields(
                name, node.RevInfo, node.ItemFSProtection,
                bIncludeRevGuids, hashInfoSerializationOptions, serializator, writer);
        }

        /// <summary>
        /// Field order is the name, the protection as Int32, then the revision info, and
        /// DeserializeTreeNode reads them in exactly this order.
        /// </summary>
        static void SerializeFields(
            string name,
            RevisionInfo revInfo,
            int itemFSprotection,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(name);

            writer.WriteInt32(itemFSprotection);
            serializator.SerializeRevisionInfo(
                revInfo, bIncludeRevGuids, hashInfoSerializationOptions, writer);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // Any marker other than -1, not only 0, is taken to mean a tree follows.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            // The elapsed milliseconds are only logged and do not affect the result.
            int t1 = Environment.TickCount;

            // A fresh, empty dictionary is passed because owners are not mapped during the tree
            // read but afterwards, from the SEID table that follows the tree.
            SerializedObjectManager serializatorManager =
                new SerializedObjectManager(new Dictionary<SEID, short>(), true, true);

            mData = DeserializeTreeNode(
                mbIncludeRevGuids, mHashInfoSerializationOptions, br, serializatorManager);

            // The table sits after the tree in the stream, so owners can only be resolved once
            // every node has been read.
            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);
            ResolveOwners(mData, seids);

            mLog.InfoFormat("Time deserializing TreeNode package {0} ms", Environment.TickCount - t1);
        }

        /// <summary>
        /// The repository id is stored once per package and copied into every node's revision info
        /// here, together with its owner. Nodes without revision info are skipped.
        /// </summary>
        internal static void ResolveFieldDependencies(
            TreeNode node,
            SEID[] seids,
            RepId repId)
        {
            if (node.RevInfo != null)
            {
                node.RevInfo.Owner = SerializeSeids.ResolveSeidField(node.RevInfo.Owner, seids);
                node.RevInfo.RepId = repId;
            }

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                ResolveFieldDependencies(child, seids, repId);
            }
        }

        /// <summary>
        /// Same walk as ResolveFieldDependencies but leaves RepId untouched; nodes without revision
        /// info are skipped.
        /// </summary>
        static void ResolveOwners(TreeNode node, SEID[] seids)
        {
            if (node.RevInfo != null)
                node.RevInfo.Owner = SerializeSeids.ResolveSeidField(node.RevInfo.Owner, seids);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                ResolveOwners(child, seids);
            }
        }

        internal static TreeNode DeserializeTreeNode(
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader, 
            SerializedObjectManager serializator)
        {
            string name = reader.ReadString();

            int itemfsprot = reader.ReadInt32();

            RevisionInfo revInfo = serializator.DeserializeRevisionInfo(
                bIncludeRevGuids, hashInfoSerializationOptions, reader);

            // The revision info is always read from the stream to keep the position right, but for
            // a reference node InstanceTreeNode does not pass it on.
            TreeNode node = InstanceTreeNode(
                 reader, name, revInfo, itemfsprot);

            // Children are read recursively right after their parent, matching the depth-first
            // order of SerializeTreeNode.
            uint childrenCount = reader.ReadUInt32();

            for (uint i = 0; i < childrenCount; i++)
            {
                TreeNode child = DeserializeTreeNode(
                    bIncludeRevGuids, hashInfoSerializationOptions, reader, serializator);
                node.AddChildWithoutChecks(child);
            }

            return node;
        }

        static TreeNode InstanceTreeNode(
            PlasticBinaryReader reader, 
            string name, 
            RevisionInfo revInfo,
            int itemfsprot)
        {
            // The reference test runs first on the prefixed name, and its extra data is read
            // directly after the revision info, as SerializeTreeNode wrote it.
            if (IsRefNode(name))
            {
                name = GetCleanName(name, REF_PREFFIX);

                long revId = reader.ReadInt64();

                EnumRevisionType revType = (EnumRevisionType)reader.ReadByte();

                return new ReferenceTreeNode(name, revId, itemfsprot, revType);
            }

            TreeNode newNode = new TreeNode(name, revInfo, itemfsprot);

            // The xlink test uses the still-prefixed name; the node is built first and renamed
            // before it is wrapped together with the xlink read next.
            if (IsXlinkNode(name))
            {
                newNode.Name = GetCleanName(name, XLINK_PREFFIX);

                Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);

                return new XlinkTreeNode(newNode, xlink);
            }

            return newNode;
        }

        static TreeNodeType GetNodeType(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return TreeNodeType.Xlink;

            if (ReferenceTreeNode.IsReference(node))
                return TreeNodeType.Reference; 
                
            return TreeNodeType.Normal;
        }

        static bool IsXlinkNode(string name)
        {
            return name.StartsWith(XLINK_PREFFIX);
        }

        static bool IsRefNode(string name)
        {
            return name.StartsWith(REF_PREFFIX);
        }

        static string GetCleanName(string name, string preffix)
        {
            // Expects name to start with preffix, and callers only reach it after the matching
            // StartsWith check.
            string noPreffixName = name.Substring(preffix.Length);
            return noPreffixName;
        }

        static string AppendPreffix(string name, string preffix)
        {
            return preffix + name;
        }

        /// <summary>
        /// Used only while writing; on read the kind is taken from the name prefix.
        /// </summary>
        enum TreeNodeType
        {
            Normal,
            Xlink,
            Reference
        }

        /// <summary>
        /// Replaced by Deserialize; null means no tree.
        /// </summary>
        TreeNode mData;
        /// <summary>
        /// Both flags are handed to the revision info calls when writing and when reading, and this
        /// class writes neither of them to the stream.
        /// </summary>
        readonly bool mbIncludeRevGuids;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;

        /// <summary>
        /// Kind markers put in front of stored names; writer and reader must use identical values
        /// because the reader detects them with StartsWith.
        /// </summary>
        const string XLINK_PREFFIX = @"xlink\:/";
        const string REF_PREFFIX = @"ref\:/";
    }
}
