/*
 * Defines versioned wire messages for requesting one trigger or a list of triggers and for
 * returning an array of trigger info, plus a message with no payload. Each message writes its
 * method version first, and that version decides which fields follow. Version 0 converts trigger
 * types between two numbering schemes. Version 1 writes the enum's int as is. Version 2 adds a
 * repository type and a maximum response version. Deserialize reads fields in the same order
 * Serialize writes them and fills defaults for fields an older sender omitted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Utils.Buffers;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetTriggerMessage : INetworkMessage
    {
        public byte Version = 2;
        public EnumTriggerType TriggerType;
        public EnumTriggerEventType TriggerSubtype;
        public int Position;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        /// <summary>
        /// Only written from version 2 on; for older messages Deserialize sets it equal to Version.
        /// </summary>
        public byte MaxResponseVersion = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version 0 peers use the older trigger-type numbering, so the enum is converted
            // before writing; later versions send its int directly.
            if (Version == 0)
                writer.WriteInt32(
                    TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_4_To_5_0(TriggerType));
            else
                writer.WriteInt32((int)TriggerType);

            writer.WriteInt32((int)TriggerSubtype);
            writer.WriteInt32(Position);

            // The repository type and response cap exist only from version 2, so a version 0 or 1
            // message ends after Position.
            if (Version < 2)
                return;

            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reads the version and checks it against the bounds 0 and 2; the value read decides
            // the numbering scheme and whether the tail fields follow.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            int intTriggerType = reader.ReadInt32();

            if (Version == 0)
                TriggerType = TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_0_To_5_4(intTriggerType);
            else
                TriggerType = (EnumTriggerType)intTriggerType;

            TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();
            Position = reader.ReadInt32();

            // An older sender omitted the tail, so defaults are filled in: VCS for the repository
            // type, and a response cap equal to the request version (a version 1 request yields
            // 1).
            if (Version < 2)
            {
                RepositoryType = RepositoryType.VCS;
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }

    /// <summary>
    /// Same layout and version rules as GetTriggerMessage, but with no Position field.
    /// </summary>
    public class GetTriggerListMessage : INetworkMessage
    {
        public byte Version = 2;
        public EnumTriggerType TriggerType;
        public EnumTriggerEventType TriggerSubtype;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        public byte MaxResponseVersion = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version == 0)
                writer.WriteInt32(
                    TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_4_To_5_0(TriggerType));
            else
                writer.WriteInt32((int)TriggerType);

            writer.WriteInt32((int)TriggerSubtype);

            if (Version < 2)
                return;

            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            int intTriggerType = reader.ReadInt32();

            if (Version == 0)
                TriggerType = TriggerHandlerMessagesSerialization.TriggerTypeConverter.ConvertFrom5_0_To_5_4(intTriggerType);
            else
                TriggerType = (EnumTriggerType)intTriggerType;

            TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();

            // Same defaults as GetTriggerMessage: a version 0 request gets VCS and a response cap
            // of 0.
            if (Version < 2)
            {
                RepositoryType = RepositoryType.VCS;
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }

    public class TriggerInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version = 2;
        public TriggerInfo[] TriggerArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The first flag selects the version 0 trigger-type numbering, and the second enables
            // the version 2 fields; Deserialize must pass the same pair.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfoArray(
                TriggerArray, writer, Version == 0, Version > 1);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            TriggerArray = TriggerHandlerMessagesSerialization.
                DeserializeTriggerInfoArray(reader, Version == 0, Version > 1);
        }
    }

    public class VoidMessage : INetworkMessage
    {
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Only version zero is accepted, since the message carries nothing after its version.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
        }
    }
}
