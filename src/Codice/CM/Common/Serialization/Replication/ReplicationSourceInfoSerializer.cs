/*
 * Writes and reads the replication source header: the repository id, the package flag, and then
 * the source's GUID, server and repository name. Each read method consumes fields in the same
 * order its write method emits them. BasePackageReader reads this header right after the version
 * string.
 */
using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class ReplicationSourceInfoSerializer
    {
        public static void SerializeReplicationInfo(
            PlasticBinaryWriter writer,
            ReplicationOperationInfo replOpInfo)
        {
            SerializedObjectManager.SerializeRepId(replOpInfo.RepId, writer);
            writer.WriteBool(replOpInfo.bPackage);

            SerializeReplicationSourceInfo(writer, replOpInfo.Source);
        }

        public static ReplicationOperationInfo DeserializeReplicationInfo(
            PlasticBinaryReader reader)
        {
            // The field order must match SerializeReplicationInfo: RepId, then bPackage, then
            // Source.
            ReplicationOperationInfo result = new ReplicationOperationInfo();
            result.RepId = SerializedObjectManager.DeserializeRepId(reader);
            result.bPackage = reader.ReadBoolean();
            result.Source = DeserializeReplicationSourceInfo(reader);
            return result;
        }

        public static void SerializeReplicationSourceInfo(
            PlasticBinaryWriter writer, ReplicationSourceInfo replSourceInfo)
        {
            SerializedObjectManager.SerializeGUID(replSourceInfo.GUID, writer);
            // Null names are written as empty strings, so a reader cannot tell a null server or
            // repository name from an empty one.
            writer.WriteString(replSourceInfo.Server ?? string.Empty);
            writer.WriteString(replSourceInfo.RepositoryName ?? string.Empty);
        }

        public static ReplicationSourceInfo DeserializeReplicationSourceInfo(
            PlasticBinaryReader reader)
        {
            ReplicationSourceInfo result = new ReplicationSourceInfo();
            result.GUID = SerializedObjectManager.DeserializeGUID(reader);
            result.Server = reader.ReadString();
            result.RepositoryName = reader.ReadString();
            return result;
        }
    }
}
