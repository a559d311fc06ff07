/*
 * Writes a SyncNewObjectsInfoResponse and rebuilds it. The stream holds a short null/valid marker,
 * a count-prefixed list of SyncBranchInfo, a count-prefixed list of NewSyncBranchInfo, and then a
 * SEID block. A single SerializedSyncObjectManager instance handles each direction: it writes both
 * lists and then the SEIDs, or reads both lists and then the SEID array. Since that array sits at
 * the end of the stream, SEIDs in both lists are resolved in one pass, but only after all branches
 * have been read. Both directions log the two counts and the elapsed time.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedSyncNewObjectsInfoResponse : SerializationBase
    {
        /// <summary>
        /// NULL_DATA marks a null response with no further bytes, and VALID_DATA precedes the full
        /// payload.
        /// </summary>
        const short NULL_DATA = -1;
        const short VALID_DATA = 0;

        SyncNewObjectsInfoResponse mData = null;

        public SerializedSyncNewObjectsInfoResponse(SyncNewObjectsInfoResponse data)
        {
            mData = data;
        }

        public SyncNewObjectsInfoResponse Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStart = Environment.TickCount;

            if (mData == null)
            {
                bw.WriteShort(NULL_DATA);
                return;
            }

            bw.WriteShort(VALID_DATA);

            // This one instance is shared by both list writers and by WriteSeids. Deserialize
            // mirrors this with one instance for both list readers and for ReadSeids.
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            SerializeBranches(bw, serializator);

            SerializeNewBranches(bw, serializator);

            serializator.WriteSeids(bw);

            // Null lists are logged as a count of 0, and the elapsed time is the TickCount
            // difference in milliseconds.
            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] serialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                Environment.TickCount - iStart);
        }

        void SerializeBranches(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            // A count of -1 encodes a null list so the reader can restore null instead of an empty
            // list. SerializeNewBranches uses the same convention.
            if (mData.Branches == null)
            {
                bw.WriteInt(-1);
                return;
            }

            bw.WriteInt(mData.Branches.Count);

            foreach (SyncBranchInfo syncBrInfo in mData.Branches)
                serializator.SerializedSyncBranchInfo(syncBrInfo, bw);
        }

        void SerializeNewBranches(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            if (mData.NewBranches == null)
            {
                bw.WriteInt(-1);
                return;
            }

            bw.WriteInt(mData.NewBranches.Count);

            foreach (NewSyncBranchInfo newSyncBr in mData.NewBranches)
                serializator.SerializedNewSyncBranchInfo(newSyncBr, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStart = Environment.TickCount;

            // The short-circuit avoids reading from a null reader, and in both cases Data becomes
            // null.
            if ((br == null) || (br.ReadInt16() == NULL_DATA))
            {
                mData = null;
                return;
            }

            mData = new SyncNewObjectsInfoResponse();

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            DeserializeBranches(br, serializator);

            DeserializeNewBranches(br, serializator);

            // This array is read only after both lists, matching the write order, and ResolveSeids
            // depends on it.
            SEID[] seids = serializator.ReadSeids(br);

            ResolveSeids(serializator, seids);

            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] deserialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                Environment.TickCount - iStart);
        }

        void DeserializeBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int iSize = br.ReadInt32();

            // A count of -1 leaves Branches null and 0 gives an empty list. Other negative counts,
            // such as -5, throw a SerializationException before any entry is read.
            if (iSize == -1)
                return;

            if (iSize < 0)
                throw new SerializationException(
                    "Invalid branch count: " + iSize);

            mData.Branches = new System.Collections.Generic.List<SyncBranchInfo>();

            for (int i = 0; i < iSize; i++)
            {
                mData.Branches.Add(serializator.DeserializeSyncBranchInfo(br));
            }
        }

        void DeserializeNewBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int iSize = br.ReadInt32();

            // The same count rules as DeserializeBranches apply here to NewBranches: -1 keeps the
            // list null and other negatives throw.
            if (iSize == -1)
                return;

            if (iSize < 0)
                throw new SerializationException(
                    "Invalid new branch count: " + iSize);

            mData.NewBranches = new System.Collections.Generic.List<NewSyncBranchInfo>();

            for (int i = 0; i < iSize; i++)
            {
                mData.NewBranches.Add(serializator.
                    DeserializeNewSyncBranchInfo(br));
            }
        }

        /// <summary>
        /// Entries are resolved against the array read at the end of the stream, and null
        /// SyncBranchInfo entries are skipped. For new branches the nested Branch is resolved, and
        /// entries whose Branch is null are skipped.
        /// </summary>
        void ResolveSeids(
            SerializedSyncObjectManager serializator,
            SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (SyncBranchInfo syncBrInfo in mData.Branches)
                {
                    if (syncBrInfo == null)
                        continue;

                    serializator.ResolveSyncBranchInfoSeid(syncBrInfo, seids);
                }
            }

            if (mData.NewBranches != null)
            {
                foreach (NewSyncBranchInfo newSyncBr in mData.NewBranches)
                {
                    if (newSyncBr == null)
                        continue;

                    if (newSyncBr.Branch == null)
                        continue;

                    serializator.ResolveSyncBranchInfoSeid(
                        newSyncBr.Branch, seids);
                }
            }
        }
    }
}
