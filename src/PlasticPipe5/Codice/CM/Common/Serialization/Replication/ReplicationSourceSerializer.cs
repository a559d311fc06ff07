/*
 * Writes and reads the description of a replication operation: its repository id and package flag,
 * followed by the source's GUID, server and repository name. The Deserialize methods read the
 * fields in exactly the order the Serialize methods write them, so a change to one side must also
 * be made to the other.
 */
using PlasticPipe5.Codice.CM.Common.Replication;

namespace PlasticPipe5.Codice.CM.Common.Serialization.Replication
{
    public class ReplicationSourceSerializer
    {
        public static void SerializeReplicationInfo(
            PlasticBinaryWriter writer,
            ReplicationOperationInfo replOpInfo)
        {
            writer.WriteLong(replOpInfo.RepId);
            writer.WriteBool(replOpInfo.bPackage);

            // The source is written inline with no marker, so the reader goes straight on into its
            // GUID after the package flag.
            SerializeReplicationSourceInfo(writer, replOpInfo.Source);
        }

        public static void SerializeReplicationSourceInfo(
            PlasticBinaryWriter writer,
            ReplicationSourceInfo replSourceInfo)
        {
            SerializedObjectManager.SerializeGUID(replSourceInfo.GUID, writer);
            writer.WriteString(replSourceInfo.Server);
            writer.WriteString(replSourceInfo.RepositoryName);
        }

        internal static ReplicationOperationInfo
            DeserializeReplicationInfo(PlasticBinaryReader reader)
        {
            ReplicationOperationInfo replOpInfo = new ReplicationOperationInfo();

            replOpInfo.RepId = reader.ReadInt64();
            replOpInfo.bPackage = reader.ReadBoolean();

            replOpInfo.Source = DeserializeReplicationSourceInfo(reader);

            return replOpInfo;
        }

        internal static ReplicationSourceInfo
            DeserializeReplicationSourceInfo(PlasticBinaryReader reader)
        {
            ReplicationSourceInfo replSourceInfo = new ReplicationSourceInfo();

            replSourceInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            replSourceInfo.Server = reader.ReadString();
            replSourceInfo.RepositoryName = reader.ReadString();
            return replSourceInfo;
        }
    }
}
