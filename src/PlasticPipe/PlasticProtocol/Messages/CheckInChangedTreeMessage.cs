/*
 * Carries a check-in of a changed tree for a branch. On the wire come a version byte, the maximum
 * response version from version 2, the repository id and the branch id. Then come an optional
 * changed-node tree behind a presence flag, the check-in source and, from version 1, an options
 * byte. Version 0 has no options byte, so SkipCheckMergeNeeded is carried as a marker merge link,
 * using the helpers of CheckInMessage. Version 2 also switches the tree's hashes to binary, and
 * both methods must follow the same field order for each version.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CheckInChangedTreeMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;
        internal const byte BINARY_HASH_RESPONSE_SUPPORT_VERSION = 2;

        internal RepId RepId;
        internal long BranchId;
        internal Codice.CM.Common.Tree.ChangedNode ChangedTree;
        internal CheckinSource CiSource;
        internal CheckinOptions Options;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // For versions 0 and 1 this byte is not on the wire, so the maximum response version
            // becomes 0. Its place right after the version matches the write order in Serialize.
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();

            // This presence flag is written by Serialize as ChangedTree != null. When it is false,
            // ChangedTree is not assigned and keeps its current value.
            if (reader.ReadBoolean())
            {
                // The node starts with an invalid repository id and no tree, Deserialize fills it,
                // and the result is taken from Data. The boolean and hash arguments must mirror
                // those used in Serialize so both sides agree on the tree layout.
                SerializedTreeChangedNode serializedTreeChangedNode =
                    new SerializedTreeChangedNode(
                        RepId.Invalid,
                        null,
                        true,
                        Version >= 2,
                        Version >= 2 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash);

                serializedTreeChangedNode.Deserialize(reader);

                ChangedTree = serializedTreeChangedNode.Data;
            }

            CiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeCheckinSource(reader);

            // Versions 1 and 2 carry the options as one byte after the check-in source. Version 0
            // leaves Options untouched here and goes on to look for the marker link.
            if (Version >= 1)
                Options = (CheckinOptions)reader.ReadByte();

            // version 0 doesn't have the CheckinOptions
            if (Version > 0)
                return;

            // For version 0, a trailing marker link means the sender had SkipCheckMergeNeeded set.
            // Without one, Options is left as it was.
            if (!CheckInMessage.IsSkipMergeNeededCheckSet(CiSource.pendingMergeLinks))
                return;

            // The marker is dropped so callers see only the real pending merges, and the flag it
            // encoded is restored. Options becomes exactly SkipCheckMergeNeeded, the one option
            // version 0 can carry.
            CiSource.pendingMergeLinks =
                CheckInMessage.RemoveSkipMergeNeededCheckHackMergeLink(CiSource.pendingMergeLinks.Data);
            Options = CheckinOptions.SkipCheckMergeNeeded;
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(BranchId);

            // The flag tells Deserialize whether a tree follows; a null ChangedTree writes only
            // this false flag.
            writer.WriteBool(ChangedTree != null);

            if (ChangedTree != null)
            {
                SerializedTreeChangedNode serializedTreeChangedNode =
                   new SerializedTreeChangedNode(
                       RepId,
                       ChangedTree,
                       true,
                       Version >= 2,
                       Version >= 2 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash);

                serializedTreeChangedNode.Serialize(writer);
            }

            // Hack to have compatibility with the client.
            // skipMergeNeededCheck is encoded inside pendingMerges at the end of the list.
            // This avoids changing the checkinsource serializer.
            bool restoreMergeLinks = false;
            SerializedPendingMergeLinks originalMergeLinks = null;
            if (Version == 0 && CheckInMessage.IsFlagSet(Options, CheckinOptions.SkipCheckMergeNeeded))
            {
                // This uses the same marker link as CheckInMessage and, in the same way, puts the
                // caller's list back once the check-in source is written.
                originalMergeLinks = CiSource.pendingMergeLinks;
                restoreMergeLinks = true;
                CiSource.pendingMergeLinks =
                    CheckInMessage.AppendSkipMergeNeededCheckHackMergeLink(CiSource.pendingMergeLinks);
            }

            // The finally block puts the caller's list back even if writing the check-in source
            // throws. This keeps the marker from staying on the caller's CiSource.
            try
            {
                ItemHandlerMessagesSerialization.Checkin.SerializeCheckinSource(CiSource, writer);
            }
            finally
            {
                if (restoreMergeLinks)
                    CiSource.pendingMergeLinks = originalMergeLinks;
            }

            // version 0 doesn't have the CheckinOptions
            if (Version >= 1)
                writer.WriteByte((byte)Options);
        }
    }
}
