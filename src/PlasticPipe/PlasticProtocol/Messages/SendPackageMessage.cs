/*
 * Uploads one chunk of a package, identified by GUID, at a 64-bit offset. The fields are written
 * as version byte, GUID, offset, an Int32 length and the raw bytes, and read back in that order.
 * Only version 0 is accepted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SendPackageMessage : INetworkMessage
    {
        public byte Version;

        public Guid Guid;
        public long Offset;
        public byte[] Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);

            // The length prefix tells the reader how many bytes follow. An empty array sends
            // length 0 and no data.
            writer.WriteInt32(Data.Length);
            writer.WriteBytes(Data, 0, Data.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();

            // The byte count comes from the stream itself, so Data has exactly the length the
            // sender wrote.
            int dataLength = reader.ReadInt32();
            Data = reader.ReadBytes(dataLength);
        }
    }
}
