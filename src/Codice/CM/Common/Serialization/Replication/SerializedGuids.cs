/*
 * Wraps a list of Guids so it can be written to and read from a binary stream through
 * SerializedSyncObjectManager's static Guid helpers. Each pass logs the list size and the
 * milliseconds it took. Deserialize replaces the held list with the one it reads.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Codice;

    [System.Serializable]
    public class SerializedGuids : SerializationBase
    {
        IList<Guid> mData = null;


        public SerializedGuids(IList<Guid> data)
        {
            mData = data;
        }

        public IList<Guid> Data { get { return mData; } }

        ////////////////
        //Processing//
        //////////////
        public override void Serialize(PlasticBinaryWriter bw)
        {
            int startSerial = System.Environment.TickCount;
            SerializedSyncObjectManager.SerializedGuids(mData, bw);
            mLog.InfoFormat("SerializedGuids[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int startSerial = System.Environment.TickCount;
            // A null reader leaves the current list in place and logs nothing.
            if(br == null)
            {
                return;
            }
            mData = SerializedSyncObjectManager.DeserializeGuids(br);
            mLog.InfoFormat("SerializedGuids[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - startSerial);
        }
    }
}
