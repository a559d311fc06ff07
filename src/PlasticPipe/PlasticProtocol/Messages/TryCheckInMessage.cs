/*
 * Carries a try-checkin request across protocol versions 0 to 3: the repository id, the branch id,
 * an optional changed tree, the checkin source and the options. From version 2, the tree uses
 * byte-length hash collections. From version 1, the options travel as one byte. Version 0 has no
 * options byte, so CheckChanged is sent as a bool and IsGluonTryCheckin is carried as an extra
 * pending merge link. Deserialize recognises that link and removes it again.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Merge;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class TryCheckInMessage : INetworkMessage
    {
        // Binary hash support features lowest version: Version 3

        internal byte Version = 3;
        internal RepId RepId;
        internal long BranchId;
        internal Codice.CM.Common.Tree.ChangedNode ChangedTree;
        internal TryCheckinSource TryCiSource;
        internal TryCheckinOptions Options;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteBool(ChangedTree != null);

            if (ChangedTree != null)
            {
                // The fourth argument and the hash options depend on Version. Deserialize builds
                // its node with the same values for the same version, so both sides agree on the
                // tree layout.
                SerializedTreeChangedNode node = new SerializedTreeChangedNode(
                        RepId,
                        ChangedTree,
                        true,
                        Version >= 2,
                        Version >= 2 ? SerializeHashInfo.Options.BYTE_LENGTH_COLLECTION : SerializeHashInfo.Options.NONE);

                node.Serialize(writer);
            }

            // This must run before SerializeTryCheckinSource so the marker link is part of the
            // written source. The new list replaces TryCiSource.pendingMergeLinks on this message.
            if (Version == 0 &&
                IsFlagSet(Options, TryCheckinOptions.IsGluonTryCheckin))
            {
                TryCiSource.pendingMergeLinks =
                    AppendIsGluonTryCheckinHackMergeLink(TryCiSource.pendingMergeLinks);
            }

            ItemHandlerMessagesSerialization.Checkin.SerializeTryCheckinSource(TryCiSource, writer);

            if (Version == 0)
            {
                // Version 0 (no special method version)

                writer.WriteBool(IsFlagSet(Options, TryCheckinOptions.CheckChanged));
                return;
            }

            // Version >0 (special method version)

            writer.WriteByte((byte)Options);
        }

        internal const byte BINARY_HASH_SUPPORT_VERSION = 3;

        /// <summary>
        /// Recognises the version 0 marker. Only a list with exactly one link qualifies, and that
        /// link must have type IntervalCherrypickSubtractive and source and base changeset ids of
        /// -1. Null data or any other count returns false.
        /// </summary>
        static bool IsIsGluonTryCheckin(SerializedPendingMergeLinks mergeLinks)
        {
            if (mergeLinks == null || mergeLinks.Data == null || mergeLinks.Data.Length != 1)
                return false;

            PendingMergeLink mergeLink = mergeLinks.Data[0];

            return
                mergeLink.MergeType == MergeType.IntervalCherrypickSubtractive &&
                mergeLink.SourceChangesetId == -1 &&
                mergeLink.BaseChangesetId == -1;
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 3);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();

            if (reader.ReadBoolean())
            {
                // The node is built without data. node.Deserialize fills node.Data, which then
                // becomes ChangedTree.
                SerializedTreeChangedNode node = new SerializedTreeChangedNode(
                        RepId.Invalid,
                        data: null,
                        true,
                        Version >= 2,
                        Version >= 2 ? SerializeHashInfo.Options.BYTE_LENGTH_COLLECTION : SerializeHashInfo.Options.NONE);

                node.Deserialize(reader);

                ChangedTree = node.Data;
            }

            TryCiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeTryCheckinSource(reader);

            // Versions 1 to 3 end with the options byte, so they skip the version 0 marker check
            // below.
            if (Version > 0)
            {
                Options = (TryCheckinOptions)reader.ReadByte();
                return;
            }

            // Version 0 (not featuring TryCheckinOptions)

            bool bCheckChanged = reader.ReadBoolean();

            Options = bCheckChanged ? TryCheckinOptions.CheckChanged : TryCheckinOptions.None;

            // When the marker is found, the flag is restored and the merge links are replaced with
            // an empty list, so the marker is not kept as a pending merge link.
            if (IsIsGluonTryCheckin(TryCiSource.pendingMergeLinks))
            {
                Options |= TryCheckinOptions.IsGluonTryCheckin;
                TryCiSource.pendingMergeLinks = new SerializedPendingMergeLinks(
                    new PendingMergeLink[] { });
            }
        }

        /// <summary>
        /// Builds the marker link with both changeset ids set to -1 and appends it to a copy of the
        /// existing links. A null list, null data or an empty list yields a list holding only the
        /// marker.
        /// </summary>
        static SerializedPendingMergeLinks AppendIsGluonTryCheckinHackMergeLink(
            SerializedPendingMergeLinks current)
        {
            // add aditional _gluon_tryCheckin mergelink that will be used to detect this is a try checkin operation
            var tryCheckInMergeLink = new PendingMergeLink(
                -1, -1,
                (MergeType)SpecialMergeType.IntervalCherrypick_Gluon_TryCheckin);

            if (current == null || current.Data == null || current.Data.Length == 0)
                return new SerializedPendingMergeLinks(new PendingMergeLink[] { tryCheckInMergeLink });

            List<PendingMergeLink> newMergeLinks = new(current.Data);

            newMergeLinks.Add(tryCheckInMergeLink);

            return new SerializedPendingMergeLinks(newMergeLinks.ToArray());
        }

        /// <summary>
        /// Returns true only when every bit of flag is set. For example, with Options =
        /// CheckChanged | IsGluonTryCheckin, checking CheckChanged returns true. A flag of zero
        /// always returns true.
        /// </summary>
        static bool IsFlagSet(TryCheckinOptions options, TryCheckinOptions flag)
        {
            return (options & flag) == flag;
        }
    }
}
