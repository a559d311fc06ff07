/*
 * Carries new repository ids as the version byte, a 32-bit count, and each id as a 64-bit value.
 * Deserialize reads them in that order into a new list.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class NewRepositoryIdsResponseMessage : INetworkMessage
    {
        internal byte Version;
        internal List<long> NewRepositoryIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // NewRepositoryIds must be non-null here.
            writer.WriteInt32(NewRepositoryIds.Count);

            foreach (long newRepositoryId in NewRepositoryIds)
            {
                writer.WriteInt64(newRepositoryId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int count = reader.ReadInt32();

            // A negative count throws before any id is read, and a count of 0 leaves an empty
            // list.
            if (count < 0)
                throw new InvalidDataException("Invalid repository id count: " + count);

            NewRepositoryIds = new List<long>();

            for (int i = 0; i < count; i++)
                NewRepositoryIds.Add(reader.ReadInt64());
        }
    }
}
