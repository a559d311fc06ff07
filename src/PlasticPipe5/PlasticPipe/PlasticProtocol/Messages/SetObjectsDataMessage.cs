/*
 * Batch form of the set-data request: version header, repository id, an object-id array, an array
 * of data infos and a segment array, read back in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SetObjectsDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public LongArray ObjIds;
        public BaseObjectDataInfo[] Data;

        public ULongArray Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjIds.Serialize(writer);
            // The data array is handed whole to a shared helper; nothing here checks that its
            // length matches ObjIds or Segments.
            Serialization.ItemHandlerMessagesSerialization.Data
                .SerializeBaseObjectDataInfoArray(Data, writer);
            Segments.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ObjIds = new LongArray();
            ObjIds.Deserialize(reader);

            Data = Serialization.ItemHandlerMessagesSerialization.Data
                .DeserializeBaseObjectDataInfoArray(reader);

            // Segments is created fresh and read last, after the data block.
            Segments = new ULongArray();
            Segments.Deserialize(reader);
        }
    }
}
