/*
 * Asks for one revision's info. From version 1, a MaxResponseVersion byte sits between the version
 * byte and the repository id, and the revision id follows as Int64.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionInfoMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;
        internal RepId RepId;
        internal long RevisionId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version 1 features: MaxResponseVersion

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(RevisionId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // A version 0 sender writes no such byte, and reading one would shift RepId by a byte.
            // So MaxResponseVersion becomes 0 here instead of keeping its default of 3.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevisionId = reader.ReadInt64();
        }
    }
}
