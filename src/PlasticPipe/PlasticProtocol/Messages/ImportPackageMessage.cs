/*
 * Tells a destination repository to import a package, with the SEID translation mode, the
 * translation table and a 64-bit timespan. The fields are written as version byte, RepId, mode
 * byte, table and timespan, and read in the same order. Only version 0 is accepted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ImportPackageMessage : INetworkMessage
    {
        public byte Version;

        public RepId DstRepId;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;
        public long Timespan;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            // The mode travels as a single byte and is cast back on read, so only enum values that
            // fit in a byte survive the round trip.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
            // The timespan is the final field and must be read after the variable-length
            // translation table.
            writer.WriteInt64(Timespan);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            DstRepId = SerializedObjectManager.DeserializeRepId(reader);
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable =
                SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(reader);
            Timespan = reader.ReadInt64();
        }
    }
}
