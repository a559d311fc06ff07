using System;
using System.Runtime.Serialization;

using PlasticPipe5.Codice.LogWrapper;

using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.Codice.CM.Common.Tree.Partial;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedTreeNode : SerializationBase
    {
        protected SerializedTreeNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedTreeNode(long repId, TreeNode data)
        {
            mData = data;
            mRepId = repId;
        }


        public TreeNode Data 
        { 
            get { return mData; } 
        }

        public long RepId
        {
            get { return mRepId; }
        }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        /// <summary>
        /// Layout: a short marker (-1 for no tree, 0 otherwise), the repository id, the node tree
        /// depth-first, then the SEID table gathered while writing the tree. Deserialize must read
        /// these parts in the same order.
        /// </summary>
        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteShort(-1);
                return;
            }

            bw.WriteShort(0);

            // Very important! We have to reinitialize tables here!
            System.Collections.Hashtable seidsTable = new System.Collections.Hashtable();

            SerializedObjectManager serializatorManager =
                new SerializedObjectManager(seidsTable, false, true);

            SerializationHelper serializeHelper = new SerializationHelper();

            bw.WriteLong(mRepId);
            SerializeTreeNode(mData, serializatorManager, bw);
            serializeHelper.SerializeSEIDHashtable(seidsTable, bw);
        }

        internal static void SerializeTreeNode(
            TreeNode node, SerializedObjectManager serializator, PlasticBinaryWriter writer)
        {
            TreeNodeType type = GetNodeType(node);

            SerializeFields(node, type, serializator, writer);

            // Reference data is written after the common fields and before the child count, which
            // is where InstanceTreeNode reads it.
            if (type == TreeNodeType.Reference)
            {
                writer.WriteLong(((ReferenceTreeNode)node).RevId);

                writer.WriteByte((byte)((ReferenceTreeNode)node).RevType);
            }

            if (type == TreeNodeType.Xlink)
                SerializedObjectManager.SerializeXlink(XlinkTreeNode.GetXlink(node), writer);
                
            // Children follow their parent depth-first, each preceded by its parent's count, so
            // the recursion depth matches the tree depth.
            uint childrenCount = (uint)node.ChildrenCount;

            writer.WriteUint(childrenCount);

            if (childrenCount == 0)
                return;

            foreach (TreeNode child in node.Children)
            {
                SerializeTreeNode(child, serializator, writer);
            }
        }

        internal static void SerializeFields(
            TreeNode node, SerializedObjectManager serializator, PlasticBinaryWriter writer)
        {
            string name = string.IsNullOrEmpty(node.Name) ?
                string.Empty : node.Name;

            SerializeFields(name, node.RevInfo, node.ItemFSProtection, serializator, writer);
        }

        /// <summary>
        /// Writes the name with its kind prefix. The public overload above writes the bare name.
        /// </summary>
        static void SerializeFields(
            TreeNode node,
            TreeNodeType type,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string name = node.Name;

            if (name == null)
                name = string.Empty;

            // The node kind is carried only as a name prefix, so the reader must see the prefix
            // first. For example, an xlink named "lib" is written as @"xlink\:/lib". Normal node
            // names must not begin with either prefix, or they are read back as that kind.
            if (type == TreeNodeType.Xlink)
                name = AppendPreffix(name, XLINK_PREFFIX);

            if (type == TreeNodeType.Reference)
                name = AppendPreffix(name, REF_PREFFIX);

            SerializeFields(name, node.RevInfo, node.ItemFSProtection, serializator, writer);
        }

        static void SerializeFields(
            string name,
            RevisionInfo revInfo,
            int itemFSprotection,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(name);

            // Write the item ifromation
            writer.WriteInt(itemFSprotection);
            serializator.SerializeRevisionInfo(revInfo, writer);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader is treated the same as the -1 marker: the result is an empty package.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            int t1 = System.Environment.TickCount;

            // Very important! We have to reinitialize tables here!
            System.Collections.Hashtable seidsTable = new System.Collections.Hashtable();

            SerializedObjectManager serializatorManager =
                new SerializedObjectManager(seidsTable, false, true);

            SerializationHelper serializeHelper = new SerializationHelper();

            mRepId = br.ReadInt64();
            mData =  DeserializeTreeNode(br, serializatorManager);
            // The SEID array comes after the whole tree, so owners can be resolved only once every
            // node has been read.
            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(br);
            ResolveFieldDependencies(mData, seids, mRepId, serializeHelper);
            mLog.InfoFormat("Time deserializing TreeNode package {0} ms", System.Environment.TickCount - t1);
        }

        /// <summary>
        /// The repository id is stored once per package and copied into every node's revision info
        /// here. Nodes without revision info are skipped.
        /// </summary>
        internal static void ResolveFieldDependencies(
            TreeNode node,
            SEID[] seids,
            long repId,
            SerializationHelper serializatorHelper)
        {
            if (node.RevInfo != null)
            {
                node.RevInfo.Owner =  
                    serializatorHelper.ResolveSEIDField(node.RevInfo.Owner, seids);
                node.RevInfo.RepId = repId;
            }

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                ResolveFieldDependencies(child, seids, repId, serializatorHelper);
            }
        }

        internal static TreeNode DeserializeTreeNode(PlasticBinaryReader reader, 
            SerializedObjectManager serializator)
        {
            string name = 
                reader.ReadString();

            int itemfsprot = reader.ReadInt32();

            RevisionInfo revInfo = 
                (RevisionInfo)serializator.DeserializeRevisionInfo(reader);

            TreeNode node = InstanceTreeNode(
                 reader, name, revInfo, itemfsprot);

            uint childrenCount = reader.ReadUInt32();

            // The count is unsigned, and i is compared to it as a long, so there is no sign issue.
            for (int i = 0; i < childrenCount; i++)
            {
                TreeNode child = DeserializeTreeNode(reader, serializator);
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
            // For references, the revision id and the type byte come next in the stream. The
            // revision info already read is not attached to the node.
            if (IsRefNode(name))
            {
                name = GetCleanName(name, REF_PREFFIX);

                long revId = reader.ReadInt64();

                EnumRevisionType revType = (EnumRevisionType)reader.ReadByte();

                return new ReferenceTreeNode(name, revId, itemfsprot, revType);
            }

            TreeNode newNode = new TreeNode(name, revInfo, itemfsprot);

            if (IsXlinkNode(name))
            {
                // The length of the prefix is stripped off, so "lib" comes back from
                // @"xlink\:/lib".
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

        static bool IsSpecialNode(string name)
        {
            return (name.IndexOf(SPECIAL_NODE_KEY) != -1);
        }

        static string GetCleanName(string name, string preffix)
        {
            string noPreffixName = name.Substring(preffix.Length);
            return noPreffixName;
        }

        static string AppendPreffix(string name, string preffix)
        {
            return preffix + name;
        }

        enum TreeNodeType
        {
            Normal,
            Xlink,
            Reference
        }

        TreeNode mData;
        long mRepId;

        const string SPECIAL_NODE_KEY = @"\:/";

        const string XLINK_PREFFIX = @"xlink\:/";
        const string REF_PREFFIX = @"ref\:/";
    }
}
