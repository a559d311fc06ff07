/*
 * Defines two replication request messages. Each one writes, in a fixed order, the version byte,
 * the repository id and then its payload objects, and Deserialize reads the same fields back in
 * the same order. The two methods must therefore stay in step field by field, or every later field
 * is misread.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class FilterBranchesCandidatesMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The collection is built with null and then filled from the stream; the field is
            // assigned a new instance on every read rather than reusing an existing one.
            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }

        public byte Version = 0;

        public long RepId;
        public SerializedBranchesCandidates BranchesCandidates;
    }

    public class GetBranchesCandidatesMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            Branches.Serialize(writer);
            // The excluded source GUID is written after the whole branch list, so the reader can
            // only reach it once Branches.Deserialize has consumed exactly what Branches.Serialize
            // wrote.
            SerializedObjectManager.SerializeGUID(ExcludedReplicationSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Branches = new SerializedGuids(null);
            Branches.Deserialize(reader);
            ExcludedReplicationSource = SerializedObjectManager.DeserializeGUID(reader);
        }

        public byte Version = 0;

        public long RepId;
        public SerializedGuids Branches;
        public Guid ExcludedReplicationSource;
    }
}
