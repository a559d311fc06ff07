/*
 * Writes a SyncNewObjectsInfoRequest as a short null/valid marker followed by two GUID
 * collections, Branches then NewBranches, and reads them back in the same order. Unlike the status
 * and response classes, it writes no SEID block, so the static GUID helpers of
 * SerializedSyncObjectManager are called directly without creating an instance. Both directions
 * log the two counts, using 0 for null lists, and the elapsed milliseconds.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedSyncNewObjectsInfoRequest : SerializationBase
    {
        /// <summary>
        /// NULL_DATA marks a null request with no further bytes, and VALID_DATA precedes the two
        /// GUID collections.
        /// </summary>
        const short NULL_DATA = -1;
        const short VALID_DATA = 0;

        SyncNewObjectsInfoRequest mData = null;


        public SerializedSyncNewObjectsInfoRequest(
            SyncNewObjectsInfoRequest data)
        {
            mData = data;
        }

        public SyncNewObjectsInfoRequest Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStart = Environment.TickCount;

            if (mData == null)
            {
                bw.WriteInt16(NULL_DATA);
                return;
            }

            bw.WriteInt16(VALID_DATA);

            // The order is part of the format. Deserialize reads Branches first and then
            // NewBranches, so swapping these calls would swap the lists on read.
            SerializedSyncObjectManager.
                SerializedGuids(mData.Branches, bw);

            SerializedSyncObjectManager.
                SerializedGuids(mData.NewBranches, bw);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] serialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                Environment.TickCount - iStart);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStart = Environment.TickCount;

            // A null reader or a NULL_DATA marker leaves Data null without reading further.
            if ((br == null) || (br.ReadInt16() == NULL_DATA))
            {
                mData = null;
                return;
            }

            mData = new SyncNewObjectsInfoRequest();

            mData.Branches = SerializedSyncObjectManager.
                DeserializeGuids(br);

            mData.NewBranches = SerializedSyncObjectManager.
                DeserializeGuids(br);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] deserialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                Environment.TickCount - iStart);
        }
    }
}
