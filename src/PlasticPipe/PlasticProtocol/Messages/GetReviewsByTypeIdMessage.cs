/*
 * Request fetching the reviews attached to an object, given by repository, object type and id.
 * From version 1 it also sends the highest response version the caller accepts.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReviewsByTypeIdMessage : INetworkMessage
    {
        /// <summary>
        /// With these defaults the message goes out as version 1 with MaxResponseVersion 2.
        /// </summary>
        public byte Version = 1;
        public byte MaxResponseVersion = 2;
        public RepId RepId;
        public ObjectType Type;
        public long Id;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A version 0 message omits this byte entirely, so the repository id follows the
            // version directly.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteByte((byte)Type);
            writer.WriteInt64(Id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 1);

            // The version is checked against bounds 0 and 1. For version 0 no byte is present and
            // MaxResponseVersion becomes 0; with the defaults, a version 1 stream reads 2 here.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Type = (ObjectType)reader.ReadByte();
            Id = reader.ReadInt64();
        }
    }
}
