/*
 * Sends a repository id and two lists of changeset ids, base changesets and heads. Each list is
 * written as a 32-bit count followed by that many 64-bit values, base changesets first.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetUnlinkedFromBaseChangesetMessage : INetworkMessage
    {
        public long RepId;
        public IList<long> BaseCsets;
        public IList<long> Heads;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The count goes first so Deserialize knows where BaseCsets ends and the Heads count
            // begins; for example, two bases and one head write 2, b1, b2, 1, h1.
            writer.WriteInt(BaseCsets.Count);
            for (int ix = 0; ix < BaseCsets.Count; ix++)
            {
                writer.WriteLong(BaseCsets[ix]);
            }
            writer.WriteInt(Heads.Count);
            for (int ix = 0; ix < Heads.Count; ix++)
            {
                writer.WriteLong(Heads[ix]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int num = reader.ReadInt32();
            BaseCsets = new List<long>();
            for (int i = 0; i < num; i++)
            {
                BaseCsets.Add(reader.ReadInt64());
            }
            // The same counter variable is reused for the second list; this count must be read
            // only after all base changesets have been consumed.
            num = reader.ReadInt32();
            Heads = new List<long>();
            for (int i = 0; i < num; i++)
            {
                Heads.Add(reader.ReadInt64());
            }
        }

        public byte Version = 0;
    }
}
