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

            writer.WriteInt32(guids.Count);

            foreach (Guid guid in guids)
                SerializedObjectManager.SerializeGUID(guid, writer);
        }

        public static IList<Guid> DeserializeGuids(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == NULL_LIST)
                return null;

            List<Guid> result = new List<Guid>(count);

            for (int i = 0; i < count; i++)
                result.Add(SerializedObjectManager.DeserializeGUID(reader));

            return result;
        }

        internal void SerializedBranchHead(BranchHead head, PlasticBinaryWriter writer)
        {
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

        const int NULL_LIST = -1;
    }
}
