/*
 * Writes and reads a ReplicatedBranchChangesets as three parts in a fixed order: the changesets on
 * the branch, then the merge links, then the parent changeset. Each array starts with an Int32
 * count, and COUNT_FOR_NULL_LIST takes the place of that count for a null array, so null and empty
 * stay different after a round trip. Changeset entries are passed to
 * ReplicatedChangesetInfoSerializer, while merge links are written here as two Int64 ids each.
 * Deserialize must read the parts in the order Serialize wrote them, because the stream has no
 * field tags.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedBranchChangesetsSerializer
    {
        /// <summary>
        /// Written instead of a length when an array is null; a real length is never negative, so
        /// the reader can tell it apart from 0.
        /// </summary>
        internal const int COUNT_FOR_NULL_LIST = -1;

        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedBranchChangesets replBrCsets)
        {
            SerializeReplicatedChangesetInfoArray(writer, replBrCsets.ChangesetsOnBranch);

            SerializeMergeLinkArray(writer, replBrCsets.MergeLinks);

            ReplicatedChangesetInfoSerializer.Serialize(writer, replBrCsets.ParentChangeset);
        }

        public static ReplicatedBranchChangesets Deserialize(
            PlasticBinaryReader reader)
        {
            ReplicatedBranchChangesets result = new ReplicatedBranchChangesets();
            result.ChangesetsOnBranch = DeserializeReplicatedChangesetInfoArray(reader);
            result.MergeLinks = DeserializeMergeLinkArray(reader);
            result.ParentChangeset = ReplicatedChangesetInfoSerializer.Deserialize(reader);
            return result;
        }

        static void SerializeReplicatedChangesetInfoArray(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo[] data)
        {
            if (data == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (ReplicatedChangesetInfo csetInfo in data)
            {
                ReplicatedChangesetInfoSerializer.Serialize(writer, csetInfo);
            }
        }

        static ReplicatedChangesetInfo[] DeserializeReplicatedChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            int size = reader.ReadInt32();

            // Only -1 maps to null; any other negative count skips the loop and gives an empty
            // array, so -3 yields a zero-length array.
            if (size == COUNT_FOR_NULL_LIST)
                return null;

            List<ReplicatedChangesetInfo> result = new List<ReplicatedChangesetInfo>();
            for (int i = 0; i < size; i++)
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
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (MergeLink mergeLink in data)
            {
                SerializeMergeLink(writer, mergeLink);
            }
        }

        static MergeLink[] DeserializeMergeLinkArray(
            PlasticBinaryReader reader)
        {
            int size = reader.ReadInt32();

            if (size == COUNT_FOR_NULL_LIST)
                return null;

            List<MergeLink> result = new List<MergeLink>();
            for (int i = 0; i < size; i++)
            {
                result.Add(DeserializeMergeLink(reader));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Each link is exactly two Int64 values, source changeset id first and then destination,
        /// and DeserializeMergeLink reads them back in that order. Swapping them on one side would
        /// reverse every link. Example: links 10→20 and 11→30 are written as count 2, then 10, 20,
        /// 11, 30.
        /// </summary>
        static void SerializeMergeLink(
            PlasticBinaryWriter writer,
            MergeLink mergeLink)
        {
            writer.WriteInt64(mergeLink.SrcCsetId);
            writer.WriteInt64(mergeLink.DstCsetId);
        }

        static MergeLink DeserializeMergeLink(
            PlasticBinaryReader reader)
        {
            MergeLink result = new MergeLink();
            result.SrcCsetId = reader.ReadInt64();
            result.DstCsetId = reader.ReadInt64();
            return result;
        }
    }
}
