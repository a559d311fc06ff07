/*
 * Wraps a list of BranchHead for binary transfer as a 32-bit count followed by the items, each
 * handled by a SerializedSyncObjectManager made for that call. A count of -1 keeps a null list
 * distinct from an empty one, and every pass logs the list size and the milliseconds it took.
 */
namespace PlasticPipe5.Codice.CM.Common.Serialization.Replication
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using PlasticPipe5.Codice;
    using PlasticPipe5.Codice.CM.Common.Replication;

    [System.Serializable]
    public class SerializedBranchesHeads : SerializationBase
    {
        IList<BranchHead> mData = null;

        /// <summary>
        /// Unlike the other constructor path in SerializedBranchesCandidates, this one leaves
        /// mbSerializeOnSink as the base constructor sets it.
        /// </summary>
        protected SerializedBranchesHeads(
            SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public SerializedBranchesHeads(IList<BranchHead> data)
        {
            mData = data;
        }

        public IList<BranchHead> Data { get { return mData; } }

        ////////////////
        //Processing//
        //////////////
        public override void Serialize(PlasticBinaryWriter bw)
        {
            int startSerial = System.Environment.TickCount;
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            SerializeBranchesHeads(bw, serializator);
            mLog.InfoFormat("BranchesHeads[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }

        void SerializeBranchesHeads(PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            if(mData == null)
            {
                // -1 stands for a null list, while an empty list writes 0 and is read back as an
                // empty List.
                bw.WriteInt(-1);
                return;
            }

            // The items follow the count with no separator, so the reader depends on the count to
            // know where the list ends.
            bw.WriteInt(mData.Count);
            foreach(BranchHead each in mData)
            {
                serializator.SerializedBranchHead(each, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int startSerial = System.Environment.TickCount;
            // A null reader returns at once, so mData and the log are left untouched.
            if(br == null)
            {
                return;
            }
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            DeserializeBranchesHeads(br, serializator);
            mLog.InfoFormat("BranchesHeads[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }

        void DeserializeBranchesHeads(PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int count = br.ReadInt32();

            // On -1, mData is not assigned and keeps its current value.
            if(count == -1)
            {
                return;
            }

            mData = new List<BranchHead>();
            for(int i = 0; i < count; i++ )
            {
                // Items are read in the same order they were written, so list order survives the
                // round trip.
                mData.Add(serializator.DeserializeBranchHead(br));
            }
        }
    }
}
