/*
 * Writes and reads a connection's metadata record. The record holds a presence flag, scalar
 * fields, the workspace tree with its own SEID index cache, an optional changed tree and, when the
 * caller asks for them, the fully checked directories. Callers derive the three parameters from
 * their message version and must pass the same values on both sides, because the stream has no
 * marker for the directories or for the flags. After reading, revision owners in the tree are
 * resolved against the SEID array sent after the tree.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializedUvcsConnectionMetadata
    {
        internal static void Serialize(
            UvcsConnectionMetadata metadata,
            bool includeFullyCheckedDirectories,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            // A false flag alone stands for null metadata, and Deserialize returns null after
            // reading just that flag.
            writer.WriteBool(metadata != null);

            if (metadata == null)
                return;

            writer.WriteInt32(metadata.Id);

            writer.WriteString(metadata.Server);
            SerializedObjectManager.SerializeRepId(metadata.RepositoryId, writer);
            writer.WriteInt32(metadata.TargetId);
            writer.WriteByte((byte)metadata.TargetType);
            writer.WriteInt32(metadata.LoadedChangesetId);
            writer.WriteByte((byte)metadata.WorkspaceType);

            SerializeTreeNode(metadata.WorkspaceTree, includeRevGuids, hashInfoSerializationOptions, writer);

            // The changed tree has its own presence flag, so it can be absent while the workspace
            // tree is written unconditionally.
            writer.WriteBool(metadata.ChangedTree != null);
            if (metadata.ChangedTree != null)
                WorkspaceTreeChangedNodeSerializer.Serialize(
                    metadata.ChangedTree, includeRevGuids, hashInfoSerializationOptions, writer);

            // For callers passing false, as version 0 messages do, the record ends here.
            if (!includeFullyCheckedDirectories)
                return;

            SerializeFullyCheckedDirectories.Serialize(metadata.FullyCheckedDirectories, writer);
        }

        internal static UvcsConnectionMetadata Deserialize(
            bool includeFullyCheckedDirectories,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            UvcsConnectionMetadata result = new UvcsConnectionMetadata();
            result.Id = reader.ReadInt32();

            result.Server = reader.ReadString();
            result.RepositoryId = SerializedObjectManager.DeserializeRepId(reader);
            result.TargetId = reader.ReadInt32();
            result.TargetType = (UvcsConnectionTargetType)reader.ReadByte();
            result.LoadedChangesetId = reader.ReadInt32();
            result.WorkspaceType = (UvcsConnectionWorkspaceType)reader.ReadByte();

            result.WorkspaceTree = DeserializeTreeNode(includeRevGuids, hashInfoSerializationOptions, reader);

            if (reader.ReadBoolean())
                result.ChangedTree = WorkspaceTreeChangedNodeSerializer.Deserialize(
                    includeRevGuids, hashInfoSerializationOptions, reader);

            if (!includeFullyCheckedDirectories)
                return result;

            result.FullyCheckedDirectories = SerializeFullyCheckedDirectories.Deserialize(reader);

            return result;
        }

        static void SerializeTreeNode(
            TreeNode tree,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            // The cache is filled while the tree is serialized and only written afterwards, which
            // is why it follows the tree in the stream.
            var seidCache = new Dictionary<Codice.CM.Common.SEID, short>();
            var serializer = new SerializedObjectManager(seidCache, true, true);
            SerializedTreeNode.SerializeTreeNode(
                tree, includeRevGuids, hashInfoSerializationOptions, serializer, writer);
            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);
        }

        static TreeNode DeserializeTreeNode(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            var seidCache = new Dictionary<Codice.CM.Common.SEID, short>();
            var deserializer = new SerializedObjectManager(seidCache, true, true);
            TreeNode result = SerializedTreeNode.DeserializeTreeNode(
                includeRevGuids, hashInfoSerializationOptions, reader, deserializer);
            // The SEID array comes after the tree, so owners can only be resolved once the whole
            // tree has been read.
            Codice.CM.Common.SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);
            ResolveRevisionOwners(result, seids);
            return result;
        }

        /// <summary>
        /// Walks the tree depth-first, replacing each revision owner through ResolveSeidField
        /// against the received array. Nodes without revision info are skipped, but their children
        /// are still visited.
        /// </summary>
        internal static void ResolveRevisionOwners(TreeNode node, Codice.CM.Common.SEID[] seids)
        {
            if (node.RevInfo != null)
                node.RevInfo.Owner = SerializeSeids.ResolveSeidField(node.RevInfo.Owner, seids);
            if (!node.HasChildren)
                return;
            foreach (TreeNode child in node.Children)
            {
                ResolveRevisionOwners(child, seids);
            }
        }
    }
}
