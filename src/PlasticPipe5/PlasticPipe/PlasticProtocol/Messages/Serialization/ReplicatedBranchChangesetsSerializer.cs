/*
 * Writes and reads a branch's replicated changesets as a fixed sequence: the changeset array, then
 * the merge-link array, then the parent changeset. Serialize and Deserialize must walk these parts
 * in the same order, because the stream carries no field tags. Both arrays start with an Int32
 * count, and COUNT_FOR_NULL_LIST stands in for a null array, so null and empty arrays come back as
 * they were. Each changeset entry and the parent are handed to ReplicatedChangesetInfoSerializer.
 */
using System;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedBranchChangesetsSerializer
    {
        /// <summary>
        /// Written in place of a length when an array is null. Readers compare the count against it
        /// to return null, while a count of 0 gives an empty array.
        /// </summary>
        internal const Int32 COUNT_FOR_NULL_LIST = -1;

        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedBranchChangesets replBrCsets)
        {
            SerializeReplicatedChangesetInfoArray(
                writer, replBrCsets.ChangesetsOnBranch);

            SerializeMergeLinkArray(
                writer, replBrCsets.MergeLinks);

            ReplicatedChangesetInfoSerializer.Serialize(
                writer, replBrCsets.ParentChangeset);
        }

        public static ReplicatedBranchChangesets Deserialize(
            PlasticBinaryReader reader)
        {
            ReplicatedBranchChangesets result = new ReplicatedBranchChangesets();
            result.ChangesetsOnBranch = DeserializeReplicatedChangesetInfoArray(
                reader);

            result.MergeLinks = DeserializeMergeLinkArray(
                reader);

            result.ParentChangeset = ReplicatedChangesetInfoSerializer.Deserialize(
                reader);

            return result;
        }

        static void SerializeReplicatedChangesetInfoArray(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo[] data)
        {
            // A null array is written as the marker alone, with no elements after it, so the
            // reader stops right after the count.
            if (data == null)
            {
                writer.WriteInt(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt(data.Length);

            foreach (ReplicatedChangesetInfo cset in data)
                ReplicatedChangesetInfoSerializer.Serialize(writer, cset);
        }

        static ReplicatedChangesetInfo[] DeserializeReplicatedChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            // Any count other than the marker drives the loop, so 0 produces an empty array rather
            // than null.
            int count = reader.ReadInt32();

            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<ReplicatedChangesetInfo> result = new List<ReplicatedChangesetInfo>();

            for (int i = 0; i < count; i++)
            {
                result.Add(ReplicatedChangesetInfoSerializer.Deserialize(reader));
            }

            return result.ToArray();
        }

        static void SerializeMergeLinkArray(
            PlasticBinaryWriter writer,
            MergeLink[] data)
        {
            if (data == null)
            {
                writer.WriteInt(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt(data.Length);

            foreach (MergeLink mergeLink in data)
                SerializeMergeLink(writer, mergeLink);
        }

        static MergeLink[] DeserializeMergeLinkArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<MergeLink> result = new List<MergeLink>();

            for (int i = 0; i < count; i++)
            {
                result.Add(DeserializeMergeLink(reader));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each link is exactly two Int64 values, source changeset id first and then destination.
        /// For a link from 10 to 20 the stream holds 10 then 20.
        /// </summary>
        static void SerializeMergeLink(
            PlasticBinaryWriter writer, MergeLink mergeLink)
        {
            writer.WriteLong(mergeLink.SrcCsetId);
            writer.WriteLong(mergeLink.DstCsetId);
        }

        /// <summary>
        /// Must read in the same order SerializeMergeLink writes; swapping the two reads would
        /// reverse the direction of every link.
        /// </summary>
        static MergeLink DeserializeMergeLink(PlasticBinaryReader reader)
        {
            MergeLink result = new MergeLink();
            result.SrcCsetId = reader.ReadInt64();
            result.DstCsetId = reader.ReadInt64();
            return result;
        }
    }
}
