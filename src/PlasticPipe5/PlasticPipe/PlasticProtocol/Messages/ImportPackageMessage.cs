/*
 * Asks to import a package into a destination repository. It sends the repository id, the SEID
 * translation mode and table, and a Timespan value. Serialize writes them in that order, and
 * Deserialize reads them back in the same order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ImportPackageMessage: INetworkMessage 
    {
        public byte Version = 0;

        public long DstRepId;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;
        public long Timespan;
        
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            // The translation mode is narrowed to one byte and cast back without a range check, so
            // its values must fit in a byte.
            writer.WriteByte((byte)TranslationMode);

            // This message uses TranslationTableSerializer, whereas the PlasticPipe namespace
            // messages use SerializedSecurityObjectManager for the table.
            ReplicationHandlerMessagesSerialization.TranslationTableSerializer.SerializeSEIDTranslationTable(
                TranslationTable, writer);

            // Timespan is a raw long after the table and is read last with ReadInt64.
            writer.WriteLong(Timespan);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            DstRepId = SerializedObjectManager.DeserializeRepId(reader);
            TranslationMode = (EnumReplicationSEIDTranslationMode)
                reader.ReadByte();

            TranslationTable = ReplicationHandlerMessagesSerialization.TranslationTableSerializer.
                DeserializeSEIDTranslationTable(reader);

            Timespan = reader.ReadInt64();
        }
    }
}
