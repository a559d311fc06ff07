/*
 * Encodes the branch and changeset data that replication sync passes around, on top of
 * SerializedObjectManager's GUID format. Lists of GUIDs are an Int32 count (-1 for null) followed
 * by each GUID, and optional objects start with a Boolean presence flag. Branch infos write their
 * owner as an Int16 index into mSeidCache, which is shared by every call on one instance. A writer
 * must therefore call WriteSeids after its last branch info. A reader must read all branch infos,
 * then call ReadSeids, then call ResolveSyncBranchInfoSeid on each.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    /// <summary>
    /// Writes and reads the objects the replication sync exchanges: GUID lists,
    /// branch heads, branch candidates and branch filters. A null list is written
    /// as a count of -1 and read back as null.
    /// </summary>
    public class SerializedSyncObjectManager
    {
        public static void SerializedGuids(IList<Guid> guids, PlasticBinaryWriter writer)
        {
            if (guids == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            // Example: two GUIDs give an Int32 2 followed by both GUIDs; an empty list gives just
            // 0, and null gives just -1.
            writer.WriteInt32(guids.Count);

            foreach (Guid guid in guids)
                SerializedObjectManager.SerializeGUID(guid, writer);
        }

        public static IList<Guid> DeserializeGuids(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == NULL_LIST)
                return null;

            // A count of 0 gives an empty list, not null.
            List<Guid> result = new List<Guid>(count);

            for (int i = 0; i < count; i++)
                result.Add(SerializedObjectManager.DeserializeGUID(reader));

            return result;
        }

        internal void SerializedBranchHead(BranchHead head, PlasticBinaryWriter writer)
        {
            // There is no presence flag here, so head must not be null and the reader always
            // expects two GUIDs.
            SerializedObjectManager.SerializeGUID(head.Branch, writer);
            SerializedObjectManager.SerializeGUID(head.Changeset, writer);
        }

        internal BranchHead DeserializeBranchHead(PlasticBinaryReader reader)
        {
            BranchHead result = new BranchHead();
            result.Branch = SerializedObjectManager.DeserializeGUID(reader);
            result.Changeset = SerializedObjectManager.DeserializeGUID(reader);
            return result;
        }

        internal void SerializedBranchCandidate(
            BranchCandidates candidates, PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(candidates.Branch, writer);
            // Uses the same list format, so a null changeset list round-trips as null.
            SerializedGuids(candidates.Changesets, writer);
        }

        internal BranchCandidates DeserializeBranchCandidates(PlasticBinaryReader reader)
        {
            BranchCandidates result = new BranchCandidates();
            result.Branch = SerializedObjectManager.DeserializeGUID(reader);
            result.Changesets = DeserializeGuids(reader);
            return result;
        }

        public void SerializeBranchesFilter(BranchesFilter filter, PlasticBinaryWriter writer)
        {
            // A false flag alone stands for a null filter; DeserializeBranchesFilter returns null
            // on false without reading further.
            writer.WriteBool(filter != null);

            if (filter == null)
                return;

            SerializedGuids(filter.IncludedBranches, writer);
            SerializedGuids(filter.ExcludedBranches, writer);
        }

        public BranchesFilter DeserializeBranchesFilter(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            BranchesFilter result = new BranchesFilter();
            result.IncludedBranches = DeserializeGuids(reader);
            result.ExcludedBranches = DeserializeGuids(reader);
            return result;
        }

        /// <summary>
        /// The owner goes out as an index into the table WriteSeids writes after every branch;
        /// ResolveSyncBranchInfoSeid turns it back into the SEID once ReadSeids has read it.
        /// </summary>
        internal void SerializedSyncBranchInfo(SyncBranchInfo brInfo, PlasticBinaryWriter writer)
        {
            writer.WriteBool(brInfo != null);

            if (brInfo == null)
                return;

            SerializedObjectManager.SerializeGUID(brInfo.GUID, writer);
            // A null name or comment goes out as an empty string, so it comes back empty, not
            // null.
            writer.WriteString(brInfo.Name ?? string.Empty);
            writer.WriteString(brInfo.Comment ?? string.Empty);
            // Only ticks are written; the reader always marks the value as UTC, whatever its Kind
            // was here.
            writer.WriteInt64(brInfo.UtcTimeStamp.Ticks);
            // Adds the owner to the shared cache if it is new and writes its index; the SEID
            // itself goes out later, in WriteSeids.
            writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(brInfo.Owner, mSeidCache));
        }

        internal SyncBranchInfo DeserializeSyncBranchInfo(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            SyncBranchInfo result = new SyncBranchInfo();
            result.GUID = SerializedObjectManager.DeserializeGUID(reader);
            result.Name = reader.ReadString();
            result.Comment = reader.ReadString();
            result.UtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            // This is a placeholder SEID holding the index as text; it becomes a real owner only
            // once ResolveSyncBranchInfoSeid maps it through the table from ReadSeids.
            result.Owner = new SEID(reader.ReadInt16().ToString(), false);
            return result;
        }

        internal void SerializedNewSyncBranchInfo(NewSyncBranchInfo newBranch, PlasticBinaryWriter writer)
        {
            writer.WriteBool(newBranch != null);

            if (newBranch == null)
                return;

            // The branch info carries its own presence flag, so a NewSyncBranchInfo with a null
            // branch still round-trips.
            SerializedSyncBranchInfo(newBranch.Branch, writer);
            SerializedGuids(newBranch.Changesets, writer);
        }

        internal NewSyncBranchInfo DeserializeNewSyncBranchInfo(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            NewSyncBranchInfo result = new NewSyncBranchInfo();
            result.Branch = DeserializeSyncBranchInfo(reader);
            result.Changesets = DeserializeGuids(reader);
            return result;
        }

        internal void SerializedPendingBranch(PendingBranch pendingBranch, PlasticBinaryWriter writer)
        {
            writer.WriteBool(pendingBranch != null);

            if (pendingBranch == null)
                return;

            SerializedSyncBranchInfo(pendingBranch.Branch, writer);
            // The incoming list comes first and the outgoing list second; DeserializePendingBranch
            // reads them in that order.
            SerializedGuids(pendingBranch.IncommingChangesets, writer);
            SerializedGuids(pendingBranch.OutgoingChangesets, writer);
        }

        internal PendingBranch DeserializePendingBranch(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            PendingBranch result = new PendingBranch();
            result.Branch = DeserializeSyncBranchInfo(reader);
            result.IncommingChangesets = DeserializeGuids(reader);
            result.OutgoingChangesets = DeserializeGuids(reader);
            return result;
        }

        internal void WriteSeids(PlasticBinaryWriter writer)
        {
            // Writes every owner gathered by all branch infos serialized so far with this
            // instance.
            SerializeSeids.SerializeSeidIndexCache(mSeidCache, writer);
        }

        internal SEID[] ReadSeids(PlasticBinaryReader reader)
        {
            return SerializeSeids.DeserializeSeidArray(reader);
        }

        internal void ResolveSyncBranchInfoSeid(SyncBranchInfo brInfo, SEID[] seids)
        {
            // A null owner has nothing to resolve and stays null.
            if (brInfo.Owner == null)
                return;

            brInfo.Owner = SerializeSeids.ResolveSeidField(brInfo.Owner, seids);
        }

        /// <summary>
        /// Maps each owner SEID to its Int16 index. It is shared by every SerializedSyncBranchInfo
        /// call on this instance and is never cleared.
        /// </summary>
        readonly Dictionary<SEID, short> mSeidCache = new Dictionary<SEID, short>();

        const int NULL_LIST = -1;
    }
}
