/*
 * Sends a non-generic list of repository ids as a version byte, an int count, then one long per
 * id. It is read back into an ArrayList of boxed longs.
 */
using System;
using System.Collections;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class NewRepositoryIdsResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public IList NewRepositoryIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt(NewRepositoryIds.Count);
            // The foreach unboxes every element as long. An element of any other type, even a
            // boxed int, throws InvalidCastException.
            foreach (long repId in NewRepositoryIds)
            {
                writer.WriteLong(repId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int nIds = reader.ReadInt32();
            NewRepositoryIds = new ArrayList();

            for (int i = 0; i < nIds; i++)
            {
                NewRepositoryIds.Add(reader.ReadInt64());
            }
        }
    }
}
