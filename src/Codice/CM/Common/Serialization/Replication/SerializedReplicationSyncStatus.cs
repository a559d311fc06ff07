/*
 * Writes a ReplicationSyncStatus to a PlasticBinaryWriter and rebuilds it from a
 * PlasticBinaryReader. Serialize emits a short null/valid marker, then the source info, then a
 * pending-branch count followed by each branch, and finally a SEID block, all through one
 * SerializedSyncObjectManager instance. Deserialize reads the same sequence in the same order.
 * Because the SEID array comes last in the stream, branch SEIDs can only be resolved after every
 * branch has been read, so ResolveSeids runs as the final step. Both directions log the branch
 * count and the elapsed milliseconds.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedReplicationSyncStatus : SerializationBase
    {
        /// <summary>
        /// Leading marker of the stream: NULL_DATA means the whole status is null and nothing
        /// follows it, while VALID_DATA means the full payload follows.
        /// </summary>
        const short NULL_DATA = -1;
        const short VALID_DATA = 0;

        ReplicationSyncStatus mData = null;

        public SerializedReplicationSyncStatus(ReplicationSyncStatus data)
        {
            mData = data;
        }

        public ReplicationSyncStatus Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStart = Environment.TickCount;

            if (mData == null)
            {
                bw.WriteShort(NULL_DATA);
                return;
            }

            bw.WriteShort(VALID_DATA);

            // One manager instance writes the branches and then the SEID block, and Deserialize
            // mirrors this with a single instance for reading.
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            ReplicationSourceInfoSerializer.SerializeReplicationSourceInfo(bw, mData.Source);

            SerializePendingBranches(bw, serializator);

            serializator.WriteSeids(bw);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] serialized in {1} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                Environment.TickCount - iStart);
        }

        void SerializePendingBranches(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            if (mData.Branches == null)
            {
                // A count of -1 encodes a null list, kept distinct from 0 for an empty one, so
                // DeserializePendingBranches can restore null instead of an empty list.
                bw.WriteInt(-1);
                return;
            }

            bw.WriteInt(mData.Branches.Count);

            foreach (PendingBranch pendingBranch in mData.Branches)
                serializator.SerializedPendingBranch(pendingBranch, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStart = Environment.TickCount;

            // The short-circuit keeps ReadInt16 from running on a null reader, and either case
            // leaves Data null.
            if ((br == null) || (br.ReadInt16() == NULL_DATA))
            {
                mData = null;
                return;
            }

            mData = new ReplicationSyncStatus();

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            mData.Source = ReplicationSourceInfoSerializer.
                DeserializeReplicationSourceInfo(br);

            DeserializePendingBranches(br, serializator);

            SEID[] seids = serializator.ReadSeids(br);

            ResolveSeids(serializator, seids);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] deserialized in {1} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                Environment.TickCount - iStart);
        }

        void DeserializePendingBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int iSize = br.ReadInt32();

            // A count of -1 restores a null Branches list and 0 yields an empty list. Any other
            // negative count, for example -2, throws before any entry is read.
            if (iSize == -1)
                return;

            if (iSize < 0)
                throw new SerializationException(
                    "Invalid pending branch count: " + iSize);

            mData.Branches = new System.Collections.Generic.List<PendingBranch>();

            for (int i = 0; i < iSize; i++)
            {
                mData.Branches.Add(
                    serializator.DeserializePendingBranch(br));
            }
        }

        /// <summary>
        /// Null entries and entries without a Branch are skipped, so only present SyncBranchInfo
        /// objects are resolved against the SEID array read at the end of the stream.
        /// </summary>
        void ResolveSeids(
            SerializedSyncObjectManager serializator,
            SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (PendingBranch pendingBranch in mData.Branches)
                {
                    if (pendingBranch == null)
                        continue;

                    if (pendingBranch.Branch == null)
                        continue;

                    serializator.ResolveSyncBranchInfoSeid(
                        pendingBranch.Branch, seids);
                }
            }
        }
    }
}
