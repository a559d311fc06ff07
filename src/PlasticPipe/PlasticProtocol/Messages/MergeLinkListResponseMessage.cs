/*
 * Carries merge links as the version byte, a 32-bit count, and for each link its source and
 * destination changeset ids as two 64-bit values. Deserialize reads the pairs in that order and
 * rejects a negative count.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeLinkListResponseMessage : INetworkMessage
    {
        internal byte Version;
        internal IList<MergeLink> MergeLinks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // MergeLinks must be non-null before Serialize runs.
            writer.WriteInt32(MergeLinks.Count);

            for (int i = 0; i < MergeLinks.Count; i++)
            {
                writer.WriteInt64(MergeLinks[i].SrcCsetId);
                writer.WriteInt64(MergeLinks[i].DstCsetId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int count = reader.ReadInt32();

            if (count < 0)
                throw new InvalidDataException("Invalid merge link count: " + count);

            List<MergeLink> mergeLinks = new List<MergeLink>();
            for (int i = 0; i < count; i++)
            {
                MergeLink mergeLink = new MergeLink();
                mergeLink.SrcCsetId = reader.ReadInt64();
                mergeLink.DstCsetId = reader.ReadInt64();

                mergeLinks.Add(mergeLink);
            }

            // MergeLinks ends up as a fixed-size array, so adding to it through IList throws
            // NotSupportedException.
            MergeLinks = mergeLinks.ToArray();
        }
    }
}
