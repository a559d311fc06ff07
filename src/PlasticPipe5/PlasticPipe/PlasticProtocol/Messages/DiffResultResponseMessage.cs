/*
 * Sends a diff result as a version byte followed by its differences and then its revision merges.
 * Serialize first replaces a null Diffs or MergeChanges with an empty instance. This changes the
 * DiffResult object held by the message, and it means the reader always finds both sections.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class DiffResultResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public DiffResult DiffResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (DiffResult.Diffs == null)
            {
                // Substituting an empty array keeps the stream layout fixed, so Deserialize can
                // always read a Diffs section.
                DiffResult.Diffs = new DifferenceArray();
            }

            DiffResult.Diffs.Serialize(writer);

            if (DiffResult.MergeChanges == null)
            {
                DiffResult.MergeChanges = new SerializedRevisionMerges(
                    new RevisionMerge[0]);
            }

            DiffResult.MergeChanges.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // Always builds a fresh DiffResult, so both collections are non-null after reading.
            DiffResult = new DiffResult();
            DiffResult.Diffs = new DifferenceArray();
            DiffResult.Diffs.Deserialize(reader);

            DiffResult.MergeChanges = new SerializedRevisionMerges(null);
            DiffResult.MergeChanges.Deserialize(reader);
        }
    }
}
