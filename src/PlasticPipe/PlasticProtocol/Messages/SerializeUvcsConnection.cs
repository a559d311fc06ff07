/*
 * Writes and reads a UvcsConnectionInfo in two forms that differ only in how path and target
 * server travel: as short indexes into string caches held by the caller, or as plain strings. Both
 * forms then write the same common fields, so a reader must use the same form as the writer.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeUvcsConnection
    {
        internal static void SerializeWithIndexes(
            UvcsConnectionInfo connection,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex,
            PlasticBinaryWriter writer)
        {
            // Path and target server must already be in their caches through
            // SerializeStringIndexCache.IndexString, unless they are null or empty.
            SerializeStringIndexCache.SerializeValueAsIndex(connection.Path, connectionPathIndex, writer);
            SerializeStringIndexCache.SerializeValueAsIndex(connection.TargetServer, targetServerIndex, writer);

            SerializeCommonFields(connection, writer);
        }

        internal static UvcsConnectionInfo DeserializeWithIndexes(
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        {
            // The arrays are the caches received with the message, and an index outside them
            // raises InvalidDataException.
            string path = SerializeStringIndexCache.DeserializeValueFromIndex(connectionPathIndex, reader);
            string targetServer = SerializeStringIndexCache.DeserializeValueFromIndex(targetServerIndex, reader);

            return DeserializeCommonFields(path, targetServer, reader);
        }

        internal static void SerializeWithoutIndexes(UvcsConnectionInfo connection, PlasticBinaryWriter writer)
        {
            writer.WriteString(connection.Path);
            writer.WriteString(connection.TargetServer);

            SerializeCommonFields(connection, writer);
        }

        internal static UvcsConnectionInfo DeserializeWithoutIndexes(PlasticBinaryReader reader)
        {
            string path = reader.ReadString();
            string targetServer = reader.ReadString();

            return DeserializeCommonFields(path, targetServer, reader);
        }

        static void SerializeCommonFields(UvcsConnectionInfo connection, PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(connection.Id, writer);
            writer.WriteString(connection.Name);
            SerializedObjectManager.SerializeRepId(connection.TargetRepId, writer);
            writer.WriteInt32(connection.TargetId);
            writer.WriteByte((byte)connection.TargetType);
            writer.WriteInt32(connection.LoadedChangesetId);
            writer.WriteByte((byte)connection.WorkspaceType);
            writer.WriteInt32(connection.MetadataId);
            // The write time is sent as its tick count and is always tagged Utc on read, whatever
            // its kind was on write.
            writer.WriteInt64(connection.LastWriteTimeUtc.Ticks);
}

        static UvcsConnectionInfo DeserializeCommonFields(
            string path,
            string targetServer,
            PlasticBinaryReader reader)
        {
            // C# evaluates constructor arguments left to right, so the reads happen in exactly the
            // order SerializeCommonFields writes: Guid, name, repository id, target id, target
            // type byte, changeset id, workspace type byte, metadata id, ticks. The path and
            // target server already read are slotted in between without consuming input.
            return new UvcsConnectionInfo(
                SerializedObjectManager.DeserializeGUID(reader),
                reader.ReadString(),
                path,
                targetServer,
                SerializedObjectManager.DeserializeRepId(reader),
                reader.ReadInt32(),
                (UvcsConnectionTargetType)reader.ReadByte(),
                reader.ReadInt32(),
                (UvcsConnectionWorkspaceType)reader.ReadByte(),
                reader.ReadInt32(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc));
        }
    }
}
