/*
 * Returns a list of connections, each in the plain-string form of SerializeUvcsConnection, after a
 * version byte and an Int32 count. The count distinguishes a null list (-1) from an empty one (0),
 * so both survive the round trip.
 */
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UvcsConnectionListResponseMessage : INetworkMessage
    {
        public byte Version;

        public List<UvcsConnectionInfo> UvcsConnections;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int size = reader.ReadInt32();

            if (size == -1)
            {
                UvcsConnections = null;
                return;
            }

            // Any other negative count, such as -5, is treated as corrupt input rather than as
            // null.
            if (size < 0)
                throw new InvalidDataException(
                    string.Format("Invalid connection count {0} received.", size));

            UvcsConnections = new List<UvcsConnectionInfo>();

            if (size == 0)
                return;

            // Entries are read one after another with no separators, so each one must consume
            // exactly what SerializeWithoutIndexes wrote.
            for (int i = 0; i < size; i++)
            {
                UvcsConnections.Add(SerializeUvcsConnection.DeserializeWithoutIndexes(reader));
            }
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (UvcsConnections == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(UvcsConnections.Count);

            if (UvcsConnections.Count == 0)
                return;

            foreach (UvcsConnectionInfo uvcsConnection in UvcsConnections)
            {
                SerializeUvcsConnection.SerializeWithoutIndexes(uvcsConnection, writer);
            }
        }
    }
}
