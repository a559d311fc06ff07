/*
 * Sends the data behind a branch explorer view as one versioned message: branches, changesets,
 * merge links and labels. Each of the four lists is written as an int count followed by
 * fixed-order fields per entry, and each matching Deserialize helper reads the same fields in the
 * same order. Changesets also get a string table built by GetSeidDatas. Every changeset stores an
 * index into that table rather than its own string, so repeated values are sent once. Deserialize
 * always builds a new BranchExplorerData and fills all four lists, and any of them may be empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class BranchExplorerDataResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchExplorerData BranchExplorerData;

        /// <summary>
        /// The four sections must stay in this order, because Deserialize reads them back
        /// positionally and nothing marks where one section ends.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeBranches(writer, BranchExplorerData.Branches);
            SerializeChangesets(writer, BranchExplorerData.Changesets);
            SerializeMergeLinks(writer, BranchExplorerData.MergeLinks);
            SerializeLabels(writer, BranchExplorerData.Labels);
        }

        /// <summary>
        /// Each list is read in the same order Serialize wrote it, and a count of zero gives an
        /// empty list rather than null.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            BranchExplorerData = new BranchExplorerData();
            BranchExplorerData.Branches = DeserializeBranches(reader);
            BranchExplorerData.Changesets = DeserializeChangesets(reader);
            BranchExplorerData.MergeLinks = DeserializeMergeLinks(reader);
            BranchExplorerData.Labels = DeserializeLabels(reader);
        }

        /// <summary>
        /// Each branch becomes an int-prefixed run of seven fields. The field order here must match
        /// DeserializeBranches exactly.
        /// </summary>
        static void SerializeBranches(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Branch> branches)
        {
            writer.WriteInt(branches.Count);

            foreach (BranchExplorerData.Branch branch in branches)
            {
                writer.WriteLong(branch.BrId);
                writer.WriteLong(branch.GuidHigh);
                writer.WriteLong(branch.GuidLow);
                writer.WriteString(branch.FullName);
                // Only the tick count is sent, so the timestamp's DateTimeKind is not preserved.
                // new DateTime(ticks) on the reading side yields Unspecified.
                writer.WriteLong(branch.TimeStamp.Ticks);
                writer.WriteLong(branch.ParentBrId);
                writer.WriteLong(branch.HeadCset);
            }
        }

        /// <summary>
        /// Reads the count, then rebuilds that many branches field by field in the order
        /// SerializeBranches wrote them.
        /// </summary>
        static List<BranchExplorerData.Branch> DeserializeBranches(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            List<BranchExplorerData.Branch> result =
                new List<BranchExplorerData.Branch>();

            for (int i = 0; i < count; i++)
            {
                BranchExplorerData.Branch branch = new BranchExplorerData.Branch();

                branch.BrId = reader.ReadInt64();
                branch.GuidHigh = reader.ReadInt64();
                branch.GuidLow = reader.ReadInt64();
                branch.FullName = reader.ReadString();
                branch.TimeStamp = new DateTime(reader.ReadInt64());
                branch.ParentBrId = reader.ReadInt64();
                branch.HeadCset = reader.ReadInt64();

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// The layout is a string table of distinct SeidData values first, then the changesets, and
        /// each changeset carries an int index into that table. Example: SeidData values "a", null,
        /// "a", "b" give the table ["a","b"] and the indices 0, -1, 0, 1.
        /// </summary>
        static void SerializeChangesets(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Changeset> changesets)
        {
            List<string> seidDatas = GetSeidDatas(changesets);

            writer.WriteInt(seidDatas.Count);

            foreach (string seidData in seidDatas)
            {
                writer.WriteString(seidData);
            }

            // The changeset count is written separately from the table size, because the two can
            // differ.
            writer.WriteInt(changesets.Count);
            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                writer.WriteLong(changeset.CsetId);
                writer.WriteLong(changeset.ObjectId);
                writer.WriteString(changeset.ReplicationSourceRepServer);
                writer.WriteString(changeset.ReplicationSourceRepName);
                writer.WriteLong(changeset.GuidHigh);
                writer.WriteLong(changeset.GuidLow);
                writer.WriteLong(changeset.TimeStamp.Ticks);
                writer.WriteLong(changeset.BrId);
                writer.WriteLong(changeset.ParentCsetId);
                // IndexOf returns -1 for null or empty SeidData, since GetSeidDatas never adds
                // those. The reader turns -1 back into an unset field.
                writer.WriteInt(seidDatas.IndexOf(changeset.SeidData));
            }
        }

        /// <summary>
        /// Reads the string table first, then the changesets, and resolves each changeset's index
        /// against the table that was just read.
        /// </summary>
        static List<BranchExplorerData.Changeset> DeserializeChangesets(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<string> seidDatas = new List<string>();

            for (int i = 0; i < count; i++)
            {
                seidDatas.Add(reader.ReadString());
            }

            count = reader.ReadInt32();
            List<BranchExplorerData.Changeset> result = new List<BranchExplorerData.Changeset>();

            for (int i = 0; i < count; i++)
            {
                BranchExplorerData.Changeset changeset = new BranchExplorerData.Changeset();

                changeset.CsetId = reader.ReadInt64();
                changeset.ObjectId = reader.ReadInt64();
                changeset.ReplicationSourceRepServer = reader.ReadString();
                changeset.ReplicationSourceRepName = reader.ReadString();
                changeset.GuidHigh = reader.ReadInt64();
                changeset.GuidLow = reader.ReadInt64();
                changeset.TimeStamp = new DateTime(reader.ReadInt64());
                changeset.BrId = reader.ReadInt64();
                changeset.ParentCsetId = reader.ReadInt64();
                int idxSeidData = reader.ReadInt32();

                // Valid indices are -1 (no value) through table size minus one. Anything else
                // means the stream is corrupt, so reading stops with InvalidDataException instead
                // of an out-of-range lookup.
                if (idxSeidData < -1 || idxSeidData >= seidDatas.Count)
                    throw new InvalidDataException(
                        "Invalid changeset data index: " + idxSeidData);

                // For -1 the field keeps its default, so an empty SeidData on the sending side
                // arrives as null.
                if (idxSeidData != -1)
                    changeset.SeidData = seidDatas[idxSeidData];

                result.Add(changeset);
            }

            return result;
        }

        /// <summary>
        /// Each merge link is three GUIDs, each sent as high and low longs (its own, source and
        /// destination), followed by its name.
        /// </summary>
        static void SerializeMergeLinks(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.MergeLink> mergeLinks)
        {
            writer.WriteInt(mergeLinks.Count);

            foreach (BranchExplorerData.MergeLink mergeLink in mergeLinks)
            {
                writer.WriteLong(mergeLink.GuidHigh);
                writer.WriteLong(mergeLink.GuidLow);
                writer.WriteLong(mergeLink.SourceGuidHigh);
                writer.WriteLong(mergeLink.SourceGuidLow);
                writer.WriteLong(mergeLink.DestinationGuidHigh);
                writer.WriteLong(mergeLink.DestinationGuidLow);
                writer.WriteString(mergeLink.Name);
            }
        }

        /// <summary>
        /// Rebuilds merge links by reading the six longs and the name in the order
        /// SerializeMergeLinks wrote them.
        /// </summary>
        static List<BranchExplorerData.MergeLink> DeserializeMergeLinks(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<BranchExplorerData.MergeLink> result = new List<BranchExplorerData.MergeLink>();

            for (int i = 0; i < count; i++)
            {
                BranchExplorerData.MergeLink mergeLink = new BranchExplorerData.MergeLink();

                mergeLink.GuidHigh = reader.ReadInt64();
                mergeLink.GuidLow = reader.ReadInt64();
                mergeLink.SourceGuidHigh = reader.ReadInt64();
                mergeLink.SourceGuidLow = reader.ReadInt64();
                mergeLink.DestinationGuidHigh = reader.ReadInt64();
                mergeLink.DestinationGuidLow = reader.ReadInt64();
                mergeLink.Name = reader.ReadString();

                result.Add(mergeLink);
            }

            return result;
        }

        /// <summary>
        /// The label fields go out in the order id, name, branch id, GUID high, GUID low, changeset
        /// id, which DeserializeLabels mirrors.
        /// </summary>
        static void SerializeLabels(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Label> labels)
        {
            writer.WriteInt(labels.Count);

            foreach (BranchExplorerData.Label label in labels)
            {
                writer.WriteLong(label.LabelId);
                writer.WriteString(label.Name);
                writer.WriteLong(label.BrId);
                writer.WriteLong(label.GuidHigh);
                writer.WriteLong(label.GuidLow);
                writer.WriteLong(label.CsetId);
            }
        }

        /// <summary>
        /// Reads the label count, then each label's six fields in the order SerializeLabels wrote
        /// them.
        /// </summary>
        static List<BranchExplorerData.Label> DeserializeLabels(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            List<BranchExplorerData.Label> result =
                new List<BranchExplorerData.Label>();

            for (int i = 0; i < count; i++)
            {
                BranchExplorerData.Label branch = new BranchExplorerData.Label();

                branch.LabelId = reader.ReadInt64();
                branch.Name = reader.ReadString();
                branch.BrId = reader.ReadInt64();
                branch.GuidHigh = reader.ReadInt64();
                branch.GuidLow = reader.ReadInt64();
                branch.CsetId = reader.ReadInt64();

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// Collects the distinct, non-empty SeidData values. The dictionary serves only as a set,
        /// and its values are unused. Serialize takes both the table and each index from this one
        /// returned list, so the two stay consistent.
        /// </summary>
        static List<string> GetSeidDatas(
            List<BranchExplorerData.Changeset> changesets)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                // Null and empty values are left out, so they have no table slot and encode as -1.
                if (string.IsNullOrEmpty(changeset.SeidData))
                    continue;

                if (result.ContainsKey(changeset.SeidData))
                    continue;

                result.Add(changeset.SeidData, null);
            }

            return new List<string>(result.Keys);
        }
    }
}
