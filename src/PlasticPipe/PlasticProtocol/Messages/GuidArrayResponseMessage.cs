/*
 * Carries an array of GUIDs as the version byte, a 32-bit count, and each GUID through
 * SerializedObjectManager. Deserialize collects them into a list and converts it to an array.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GuidArrayResponseMessage : INetworkMessage
    {
        internal byte Version;
        internal Guid[] GUIDs;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(GUIDs.Length);

            for (int i = 0; i < GUIDs.Length; i++)
                SerializedObjectManager.SerializeGUID(GUIDs[i], writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int count = reader.ReadInt32();

            if (count < 0)
                throw new InvalidDataException("Invalid GUID count: " + count);

            // A count of 0 leaves GUIDs as an empty array rather than null, since a negative count
            // has already thrown.
            List<Guid> guids = new List<Guid>();
            for (int i = 0; i < count; i++)
                guids.Add(SerializedObjectManager.DeserializeGUID(reader));

            GUIDs = guids.ToArray();
        }
    }
}
