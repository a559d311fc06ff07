/*
 * Requests data for a list of value ids and a list of segments in one organization and namespace
 * for one user. The layout is the method version, the organization, the namespace name, the Ids
 * list, the Segments list and the user's SEID. Each list carries its own Int32 count, so the two
 * lists can differ in length.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetValuesDataMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public List<uint> Ids;
        public List<ulong> Segments;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Organization == null ?
                string.Empty : Organization);
            writer.WriteString(NamespaceName == null ?
                string.Empty : NamespaceName);

            // Ids must not be null. Each id is written as a UInt32 after the count.
            writer.WriteInt32(Ids.Count);
            for(int i = 0; i < Ids.Count; ++i)
            {
                writer.WriteUInt32(Ids[i]);
            }

            // Segments must not be null. Each segment is written as a UInt64, so each one takes 8
            // bytes after the count.
            writer.WriteInt32(Segments.Count);
            for(int i = 0; i < Segments.Count; ++i)
            {
                writer.WriteUInt64(Segments[i]);
            }

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            // The count is read first and then that many items. A count of 0 or a negative count
            // yields an empty list.
            int idsCount = reader.ReadInt32();
            Ids = new List<uint>();
            for(int i = 0; i < idsCount; ++i)
            {
                Ids.Add(reader.ReadUInt32());
            }

            int segmentsCount = reader.ReadInt32();
            Segments = new List<ulong>();
            for(int i = 0; i < segmentsCount; ++i)
            {
                Segments.Add(reader.ReadUInt64());
            }

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
