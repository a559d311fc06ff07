/*
 * Asks for the replication sources of a list of object ids in one repository. The ids are sent as
 * an int count followed by one long per id.
 */
using System.Collections;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSourcesForObjectsMessage: INetworkMessage 
    {
        public byte Version = 0;
        public long RepId;
        public IList ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // A null list is sent as count 0 and comes back as an empty ArrayList, so null does
            // not survive the round trip.
            if (ObjIds == null)
                writer.WriteInt(0);
            else
            {
                writer.WriteInt(ObjIds.Count);

                // Each element is unboxed as long, so an int stored in the list throws
                // InvalidCastException. For example, {5, 9} writes count 2, then 5 and 9.
                for (int i = 0; i < ObjIds.Count; i++)
                    writer.WriteLong((long)ObjIds[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // A count of zero or below yields an empty ArrayList, because the loop never runs.
            int nCount = reader.ReadInt32();

            if (nCount == 0)
            {
                ObjIds = new ArrayList();
                return;
            }

            ObjIds = new ArrayList();

            for (int i = 0; i < nCount; i++)
            {
                ObjIds.Add(reader.ReadInt64());
            }
        }
    }
}
