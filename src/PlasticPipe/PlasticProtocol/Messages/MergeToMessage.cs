/*
 * Carries a merge request made of a merge source, a comment and a GUID for the triggers
 * transaction. Versions 3 and up write that GUID after the comment. Versions below 3 have no slot
 * for it, so when SolveConflictsInServer is set the GUID rides inside the merge source's wkChanges
 * as a fake revision whose Id and ItemId hold it split into two longs. Versions 2 and 4 each turn
 * on an extra merge-source field, and version 4 also adds the maximum response version and binary
 * hashes.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeToMessage : INetworkMessage
    {
        internal byte Version = 4;
        internal byte MaxResponseVersion = 5; // CheckinInfo with the Changeset guid

        internal MergeSource MergeSource;
        internal string Comment;

        internal Guid TriggersGuid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 4)
                writer.WriteByte(MaxResponseVersion);

            // The GUID goes into the merge source only for versions below 3, and only with a
            // non-empty GUID and the SolveConflictsInServer option set. Otherwise the source is
            // written as it is.
            bool bSetSolveConflictsInServerTransaction =
                Version < 3
                && TriggersGuid != Guid.Empty
                && IsSolveConflictsInServerFlagSet(MergeSource.mergeOptions);

            if (bSetSolveConflictsInServerTransaction)
                StoreTriggerTransactionInMergeSource(TriggersGuid, MergeSource);

            SerializeMergeSource.Serialize(
                MergeSource,
                Version >= 2,
                Version >= 4,
                Version >= 4 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                writer);

            // After the write, wkChanges on the caller's merge source is set to null, so the fake
            // revision is not left on the object.
            if (bSetSolveConflictsInServerTransaction)
                CleanTriggerTransactionFromMergeSource(MergeSource);

            writer.WriteString(Comment);

            if (Version >= 3)
                SerializedObjectManager.SerializeGUID(TriggersGuid, writer);
        }

        /// <summary>
        /// Splits the GUID through GUIDStorer into the fake revision's Id and ItemId. It then sets
        /// that revision as wkChanges under an empty name with Normal status, which
        /// GetTriggerTransactionFromMergeSource reverses.
        /// </summary>
        private static void StoreTriggerTransactionInMergeSource(
            Guid triggersGuid, MergeSource mergeSource)
        {
            RevisionInfo fakeRev = new RevisionInfo();
            Codice.CM.Data.GUIDStorer.GuidToLongs(
                triggersGuid,
                out fakeRev.Id, out fakeRev.ItemId);

            //old way of storing the id of the triggers transaction
            mergeSource.wkChanges = new Codice.CM.Common.Tree.ChangedNode(
                "",
                fakeRev,
                TreeNodeStatus.Normal);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 4);

            // Version 3 has no response-version byte and is treated as 2. Versions 0 to 2 use
            // their own number, and version 4 reads the byte that Serialize wrote right after the
            // version.
            MaxResponseVersion = Version switch
            {
                0 or 1 or 2 => Version,
                3 => 2,
                _ => reader.ReadByte()
            };

            MergeSource = SerializeMergeSource.Deserialize(
                Version >= 2,
                Version >= 4,
                Version >= 4 ? SerializeHashInfo.Options.BinaryHash : SerializeHashInfo.Options.StringHash,
                reader);

            // This mirrors the write side: for old versions with the flag set, the GUID is
            // recovered from wkChanges and wkChanges is cleared. For versions 3 and 4,
            // TriggersGuid is instead read after the comment.
            if (Version < 3 && IsSolveConflictsInServerFlagSet(MergeSource.mergeOptions))
            {
                TriggersGuid = GetTriggerTransactionFromMergeSource(MergeSource);
                CleanTriggerTransactionFromMergeSource(MergeSource);
            }

            Comment = reader.ReadString();

            if (Version < 3)
                return;

            TriggersGuid = SerializedObjectManager.DeserializeGUID(reader);
        }

        /// <summary>
        /// Returns Guid.Empty when the source, its wkChanges or the revision on it is null.
        /// Otherwise it rebuilds the GUID from Id and ItemId.
        /// </summary>
        private static Guid GetTriggerTransactionFromMergeSource(
                    MergeSource mergeSource)
        {
            if (mergeSource == null)
                return Guid.Empty;

            if (mergeSource.wkChanges == null)
                return Guid.Empty;

            if (mergeSource.wkChanges.RevInfo == null)
                return Guid.Empty;

            RevisionInfo fakeRev = mergeSource.wkChanges.RevInfo;

            return Codice.CM.Data.GUIDStorer.GuidFromLongs(
                fakeRev.Id, fakeRev.ItemId);
        }

        private static void CleanTriggerTransactionFromMergeSource(MergeSource mergeSource)
        {
            if (mergeSource == null)
                return;

            mergeSource.wkChanges = null;
        }

        bool IsSolveConflictsInServerFlagSet(MergeOptions options)
        {
            return (options & MergeOptions.SolveConflictsInServer)
                    == MergeOptions.SolveConflictsInServer;
        }
    }
}
