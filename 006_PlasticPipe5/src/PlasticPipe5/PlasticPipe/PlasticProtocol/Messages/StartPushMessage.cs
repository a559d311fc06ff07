using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class StartPushMessage : INetworkMessage 
    {
        public byte Version = 0;

        public long SrcRepId;
        public BranchInfo SrcBranchInfo;
        public RepositoryInfo DstRepInfo;
        public SerializedCredentials DstAuth;

        public bool FetchAcls;
        public bool CheckConflicts;

        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);
            ObjectSerialization.SerializeRepositoryInfo(
                DstRepInfo, writer);

            DstAuth.Serialize(writer);

            writer.WriteBool(FetchAcls);
            writer.WriteBool(CheckConflicts);

            writer.WriteByte((byte)TranslationMode);
            ReplicationHandlerMessagesSerialization.TranslationTableSerializer.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);

            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            DstAuth = new SerializedCredentials(null);
            DstAuth.Deserialize(reader);

            FetchAcls = reader.ReadBoolean();
            CheckConflicts = reader.ReadBoolean();

            TranslationMode = (EnumReplicationSEIDTranslationMode)
                reader.ReadByte();

            TranslationTable = ReplicationHandlerMessagesSerialization.TranslationTableSerializer.
                DeserializeSEIDTranslationTable(reader);
        }
    }
}
