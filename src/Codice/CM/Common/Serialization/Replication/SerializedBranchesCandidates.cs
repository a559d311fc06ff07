/*
 * Wraps a list of BranchCandidates for binary transfer as an Int32 count followed by one record
 * per item, with SerializedSyncObjectManager handling each item. A null list is written as -1 and
 * an empty list as 0. On reading, a count of -1 leaves Data as it was, so Data is null only if the
 * object was built with null. Both directions log the item count and the elapsed milliseconds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedBranchesCandidates : SerializationBase
    {
        List<BranchCandidates> mData;

        public List<BranchCandidates> Data { get { return mData; } }

        public SerializedBranchesCandidates(List<BranchCandidates> data)
        {
            mData = data;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // TickCount is in milliseconds, so subtracting it at the end gives the elapsed time
            // for the log line.
            int timer = Environment.TickCount;

            // Serialize Branch Candidates
            SerializedSyncObjectManager manager = new SerializedSyncObjectManager();
            SerializeBranchesCandidates(bw, manager);

            mLog.InfoFormat(
                "BranchCandidates[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                Environment.TickCount - timer);
        }

        void SerializeBranchesCandidates(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            // -1 keeps a null list distinct from an empty one, which is written as 0.
            if (mData == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);
            foreach (BranchCandidates b in mData)
            {
                serializator.SerializedBranchCandidate(b, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int timer = Environment.TickCount;

            // With a null reader, mData is left untouched and nothing is logged.
            if (br == null)
                return;

            // Deserialize Branch Candidates
            SerializedSyncObjectManager smanager = new SerializedSyncObjectManager();
            DeserializeBranchesCandidates(br, smanager);

            mLog.InfoFormat(
                "BranchCandidates[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                Environment.TickCount - timer);
        }

        void DeserializeBranchesCandidates(
            PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            // Only -1 is treated as no list. Any other count, including 0, replaces mData with a
            // new list. A negative count other than -1 gives an empty list because the loop never
            // runs.
            int count = br.ReadInt32();
            if (count == -1)
                return;

            mData = new List<BranchCandidates>();
            for (int i = 0; i < count; i++)
            {
                mData.Add(serializator.DeserializeBranchCandidates(br));
            }
        }
    }
}
