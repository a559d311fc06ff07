/*
 * Asks for info on several revisions of one repository. It sends the version byte, a
 * MaxResponseVersion byte from version 2 on, the repository id, then an Int32 count and one Int64
 * per revision id.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionsInfoMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;
        internal RepId RepId;
        internal List<long> RevisionIds;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // RevisionIds must be non-null. An empty list writes a zero count and no ids.
            writer.WriteInt32(RevisionIds.Count);

            foreach (long id in RevisionIds)
                writer.WriteInt64(id);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader,
                1,
                2);

            // The reader is called with bounds 1 and 2. A version 1 sender has no
            // MaxResponseVersion byte, so 0 is used instead.
            MaxResponseVersion = Version >= 2 ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int idsSize = reader.ReadInt32();

            if (idsSize < 0)
                throw new InvalidDataException("Invalid revision ids count: " + idsSize);

            RevisionIds = new List<long>();

            for (int i = 0; i < idsSize; i++)
                RevisionIds.Add(reader.ReadInt64());
        }
    }
}
