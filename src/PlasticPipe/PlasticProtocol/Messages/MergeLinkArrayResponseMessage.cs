/*
 * A response that lists merge links as pairs of changeset ids. After the version header it writes
 * an Int32 count followed by each link's SrcCsetId and DstCsetId as longs. Deserialize rebuilds
 * the MergeLink objects in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MergeLinkArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public MergeLink[] MergeLinkArray;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Two links give count 2 followed by four longs: source then destination for the first
            // link, then the same for the second. MergeLinkArray must not be null.
            writer.WriteInt(MergeLinkArray.Length);
            for (int i = 0; i < MergeLinkArray.Length; i++)
            {
                writer.WriteLong(MergeLinkArray[i].SrcCsetId);
                writer.WriteLong(MergeLinkArray[i].DstCsetId);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int count = reader.ReadInt32();
            // A negative count is rejected as corrupt data before any allocation. A count of zero
            // yields an empty array, not null.
            if (count < 0)
                throw new InvalidDataException("Invalid merge link count: " + count);

            List<MergeLink> links = new List<MergeLink>();
            for (int i = 0; i < count; i++)
            {
                MergeLink link = new MergeLink();
                link.SrcCsetId = reader.ReadInt64();
                link.DstCsetId = reader.ReadInt64();
                links.Add(link);
            }
            MergeLinkArray = links.ToArray();
        }
    }
}
