/*
 * Batch form of storing object data: the repository id, then object ids, data infos and segments
 * as three separate arrays. Each array is written and read by its own helper.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SetObjectsDataMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long[] ObjIds;
        internal BaseObjectDataInfo[] Data;
        internal ulong[] Segments;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);
            // Each array has its own call, so the order of these three calls must stay the same
            // here and in Deserialize.
            ItemHandlerMessagesSerialization.Data.SerializeBaseObjectDataInfoArray(Data, writer);
            ULongArray.Serialize(Segments, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = LongArray.Deserialize(reader);
            Data = ItemHandlerMessagesSerialization.Data.DeserializeBaseObjectDataInfoArray(reader);
            Segments = ULongArray.Deserialize(reader);
        }
    }
}
