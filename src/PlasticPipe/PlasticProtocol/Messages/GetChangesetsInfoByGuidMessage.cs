/*
 * Requests info for several changesets at once, given a repository id and a list of GUIDs. The
 * list is length-prefixed so the reader knows how many GUIDs follow.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetsInfoByGuidMessage : INetworkMessage
    {
        public long RepId;
        public IList<System.Guid> GUIDS;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The count is a 32-bit int ahead of the GUIDs; with an empty list, only a 0 is
            // written and the receiver gets an empty list.
            writer.WriteInt(GUIDS.Count);
            for (int ix = 0; ix < GUIDS.Count; ix++)
            {
                SerializedObjectManager.SerializeGUID(GUIDS[ix], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int num = reader.ReadInt32();
            // Whatever IList was sent, the receiver always gets a new List of GUIDs, added in wire
            // order.
            GUIDS = new List<System.Guid>();
            for (int i = 0; i < num; i++)
            {
                GUIDS.Add(SerializedObjectManager.DeserializeGUID(reader));
            }
        }

        public byte Version = 0;
    }
}
