/*
 * Writes and reads a list of repository descriptions. The list is an Int32 count, then for each
 * repository its id, name, server name, GUID and a short id for its owner, and after all entries a
 * table for those short ids built with one Hashtable shared across the whole array. Deserialize
 * first builds each owner as a placeholder SEID from the text of its short id. It then resolves
 * every placeholder against the identity array read at the end, so that array must be read only
 * after all the entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class RepositoryHandlerMessagesSerialization
    {
        public static void SerializeRepositoryInfoArray(
            RepositoryInfo[] repInfos,
            PlasticBinaryWriter writer)
        {
            // An empty array writes only the count 0, with no identity table.
            // DeserializeRepositoryInfoArray returns before reading a table when it sees 0, so
            // both sides agree on this shortcut.
            if (repInfos.Length == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(repInfos.Length);

            Hashtable idForSEIDTable = new Hashtable();

            foreach (RepositoryInfo repInfo in repInfos)
            {
                SerializedObjectManager.SerializeRepId(
                    repInfo.Id, writer);

                writer.WriteString(repInfo.Name);

                string servername = repInfo.GetInternalServerName();

                // A null server name is written as an empty string, so it reads back as empty
                // rather than null.
                if (servername != null)
                    writer.WriteString(servername);
                else
                    writer.WriteString(string.Empty);

                SerializedObjectManager.SerializeGUID(
                    repInfo.GUID, writer);

                writer.WriteShort(
                    SerializationHelper.GetObjectIdFromCache(
                        repInfo.Owner, idForSEIDTable));
            }

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(idForSEIDTable, writer);
        }

        public static RepositoryInfo[] DeserializeRepositoryInfoArray(
            PlasticBinaryReader reader)
        {
            if (reader == null)
                return new RepositoryInfo[0];

            int repCount = reader.ReadInt32();

            if (repCount == 0)
                return new RepositoryInfo[0];

            List<RepositoryInfo> result = new List<RepositoryInfo>();

            for (int i = 0; i < repCount; i++)
            {
                long repId = 
                    SerializedObjectManager.DeserializeRepId(reader);

                string repName = reader.ReadString();

                string servername = reader.ReadString();

                Guid repGuid =
                    SerializedObjectManager.DeserializeGUID(reader);
                SEID repOwner = new SEID(reader.ReadInt16().ToString(), false);

                result.Add(new RepositoryInfo(
                    repId, repName, servername, repGuid, repOwner));
            }

            SerializationHelper helper = new SerializationHelper();
            SEID[] users = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            foreach (RepositoryInfo repInfo in result)
            {
                if (repInfo == null)
                    continue;

                repInfo.Owner = helper.ResolveSEIDField(repInfo.Owner, users);
            }

            return result.ToArray();
        }
    }
}
