/*
 * Sends a list of merge links, each reduced to its source and destination changeset ids. The
 * layout is a version byte, an int count, then two longs per link.
 */
using System;
using System.Collections.Generic;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class MergeLinkListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public IList<MergeLink> MergeLinks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt(MergeLinks.Count);

            // Only these two ids are written. The reading side sets nothing else on each link.
            for (int i = 0; i < MergeLinks.Count; i++)
            {
                writer.WriteLong(MergeLinks[i].SrcCsetId);
                writer.WriteLong(MergeLinks[i].DstCsetId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int nLinks = reader.ReadInt32();
            List<MergeLink> links = new List<MergeLink>();

            for (int i = 0; i < nLinks; i++)
            {
                MergeLink link = new MergeLink();
                link.SrcCsetId = reader.ReadInt64();
                link.DstCsetId = reader.ReadInt64();
                links.Add(link);
            }

            // The stored IList is an array, so it is fixed-size: Add or Remove on it throws
            // NotSupportedException.
            MergeLinks = links.ToArray();
        }
    }
}
