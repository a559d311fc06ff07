/*
 * Wraps a list of BranchCandidates for binary transfer: a 32-bit count comes first, then each item
 * is written or read by a SerializedSyncObjectManager created for that call. A count of -1 stands
 * for a null list, which keeps a null list and an empty one apart across the stream. Each pass
 * logs the list size and the milliseconds it took.
 */
namespace PlasticPipe5.Codice.CM.Common.Serialization.Replication
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using PlasticPipe5.Codice;
    using PlasticPipe5.Codice.CM.Common.Replication;

    [System.Serializable]
    public class SerializedBranchesCandidates : SerializationBase
    {
        IList<BranchCandidates> mData = null;

        protected SerializedBranchesCandidates(
            SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Both constructors set mbSerializeOnSink to false, so instances built either way
            // carry the same setting.
            mbSerializeOnSink = false;
        }

        public SerializedBranchesCandidates(IList<BranchCandidates> data)
        {
            mbSerializeOnSink = false;
            mData = data;
        }

        public IList<BranchCandidates> Data { get { return mData; } }

        ////////////////
        //Processing//
        //////////////
        public override void Serialize(PlasticBinaryWriter bw)
        {
            int startSerial = System.Environment.TickCount;
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            SerializeBranchesCandidates(bw, serializator);
            mLog.InfoFormat("BranchCandidates[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }

        void SerializeBranchesCandidates(PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            if(mData == null)
            {
                // -1 marks a null list; an empty list writes 0 and reads back as an empty list,
                // not as null.
                bw.WriteInt(-1);
                return;
            }

            // For example, three candidates write 3 and then three items, and
            // DeserializeBranchesCandidates reads 3 and loops three times.
            bw.WriteInt(mData.Count);
            foreach(BranchCandidates each in mData)
            {
                serializator.SerializedBranchCandidate(each, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int startSerial = System.Environment.TickCount;
            // A null reader leaves mData unchanged and logs nothing.
            if(br == null)
            {
                return;
            }
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            DeserializeBranchesCandidates(br, serializator);
            mLog.InfoFormat("BranchCandidates[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }

        void DeserializeBranchesCandidates(PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int count = br.ReadInt32();

            // On -1, mData keeps whatever value it had and is not set to null.
            if(count == -1)
            {
                return;
            }

            mData = new List<BranchCandidates>();
            for(int i = 0; i < count; i++ )
            {
                mData.Add(serializator.DeserializeBranchCandidates(br));
            }
        }
    }
}
