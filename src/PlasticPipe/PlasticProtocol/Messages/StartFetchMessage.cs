/*
 * Describes the start of a fetch as one versioned message: source repository and branch,
 * destination repository id, source credentials, an ACL flag and SEID translation settings.
 * Serialize writes these through several shared serializers in a fixed order, and Deserialize
 * reads them in that same order. A new field has to go at the same position in both methods.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartFetchMessage : INetworkMessage 
    {
        public byte Version = 0;

        public RepositoryInfo SrcRepInfo;
        public BranchInfo SrcBranchInfo;
        public RepId DstRepId;

        public Credentials SrcAuth;

        public bool FetchAcls;

        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The false argument is also passed to DeserializeRepositoryInfo, and the two calls
            // must agree on it.
            ObjectSerialization.SerializeRepositoryInfo(SrcRepInfo, false, writer);
            ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);

            SerializedObjectManager.SerializeRepId(DstRepId, writer);

            SerializedSecurityObjectManager.SerializeCredentials(SrcAuth, writer);

            writer.WriteBool(FetchAcls);
            // The mode travels as a single byte, so its enum values must fit between 0 and 255.
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SrcRepInfo = ObjectSerialization.DeserializeRepositoryInfo(false, reader);
            SrcBranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);

            DstRepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);

            FetchAcls = reader.ReadBoolean();

            // Any byte is cast back without a range check, so an unknown value arrives as an
            // undefined enum member.
            TranslationMode = (EnumReplicationSEIDTranslationMode)
                reader.ReadByte();

            TranslationTable = SerializedSecurityObjectManager.
                DeserializeSEIDTranslationTable(reader);
        }
    }
}
