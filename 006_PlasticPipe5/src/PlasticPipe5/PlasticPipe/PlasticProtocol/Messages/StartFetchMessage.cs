using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class StartFetchMessage : INetworkMessage 
    {
        public byte Version = 0;

        public RepositoryInfo SrcRepInfo;
        public BranchInfo SrcBranchInfo;
        public long DstRepId;

        public SerializedCredentials SrcAuth;

        public bool FetchAcls;

        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeRepositoryInfo(SrcRepInfo, writer);
            ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);

            SerializedObjectManager.SerializeRepId(DstRepId, writer);

            SrcAuth.Serialize(writer);

            writer.WriteBool(FetchAcls);
            writer.WriteByte((byte)TranslationMode);
            ReplicationHandlerMessagesSerialization.TranslationTableSerializer.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            SrcRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            SrcBranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);

            DstRepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcAuth = new SerializedCredentials(null);
            SrcAuth.Deserialize(reader);

            FetchAcls = reader.ReadBoolean();

            TranslationMode = (EnumReplicationSEIDTranslationMode)
                reader.ReadByte();

            TranslationTable = ReplicationHandlerMessagesSerialization.TranslationTableSerializer.
                DeserializeSEIDTranslationTable(reader);
        }
    }
}
