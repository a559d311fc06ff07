/*
 * Describes the start of a push as one versioned message. It carries the source repository id and
 * branch, the destination repository info and credentials, two flags and SEID translation
 * settings. Serialize writes the fields in a fixed order and Deserialize reads them back in the
 * same order. The layout mirrors StartFetchMessage with source and destination swapped and one
 * extra flag.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartPushMessage : INetworkMessage 
    {
        public byte Version = 0;

        public RepId SrcRepId;
        public BranchInfo SrcBranchInfo;
        public RepositoryInfo DstRepInfo;
        public Credentials DstAuth;

        public bool FetchAcls;
        public bool CheckConflicts;

        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Unlike StartFetchMessage, the source goes as a RepId and the destination as a full
            // RepositoryInfo, so the two messages are not interchangeable.
            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);
            ObjectSerialization.SerializeRepositoryInfo(
                DstRepInfo, false, writer);

            SerializedSecurityObjectManager.SerializeCredentials(DstAuth, writer);

            writer.WriteBool(FetchAcls);
            // CheckConflicts immediately follows FetchAcls. Both are plain bools, so reordering
            // them in only one method would silently swap their values.
            writer.WriteBool(CheckConflicts);

            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);

            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            DstAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);

            FetchAcls = reader.ReadBoolean();
            CheckConflicts = reader.ReadBoolean();

            // The translation mode is a single byte and is cast back without validation, as in
            // StartFetchMessage.
            TranslationMode = (EnumReplicationSEIDTranslationMode)
                reader.ReadByte();

            TranslationTable = SerializedSecurityObjectManager.
                DeserializeSEIDTranslationTable(reader);
        }
    }
}
