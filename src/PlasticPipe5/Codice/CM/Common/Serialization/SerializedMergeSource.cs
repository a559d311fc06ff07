/*
 * Carries a MergeSource through binary serialization. Serialize writes four 64-bit ids, the merge
 * options as a 32-bit value and the repository info, then three optional parts (pending merge
 * links, previously solved conflicts, workspace changes), each preceded by a bool telling whether
 * it is present. Deserialize reads the same fields in the same order into a new MergeSource, so
 * any change to one method must be mirrored in the other.
 */
using System;

using System.Runtime.Serialization;

using PlasticPipe5.Codice.CM.Common.Merge;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedMergeSource : SerializationBase
    {
        public MergeSource Data { get { return mData; } }

        public SerializedMergeSource(MergeSource data)
        {
            mData = data;
        }

        protected SerializedMergeSource(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null MergeSource is rejected before any byte is written, so the stream is never
            // left partly filled.
            if (mData == null)
            {
                throw new NotImplementedException("Serializing a null MergeSource is not allowed");
            }

            bw.WriteLong(mData.ancestorCsetId);
            bw.WriteLong(mData.srcCsetId);
            bw.WriteLong(mData.dstCsetId);
            bw.WriteLong(mData.dstBrId);
            bw.WriteUint((uint)mData.mergeOptions);

            SerializedObjectManager.SerializeRepositoryInfo(mData.repInfo, bw);

            // The flag is written even when the part is absent, so the reader always finds three
            // bools in these positions.
            bw.WriteBool(mData.pendingMergeLinks != null);
            if (mData.pendingMergeLinks != null)
                mData.pendingMergeLinks.Serialize(bw);

            bw.WriteBool(mData.PreviousSolvedConflicts != null);
            if (mData.PreviousSolvedConflicts != null)
                mData.PreviousSolvedConflicts.Serialize(bw);

            bw.WriteBool(mData.wkChanges != null);
            if (mData.wkChanges != null)
                mData.wkChanges.Serialize(bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields a null Data instead of an exception.
            if (br == null)
            {
                mData = null;
                return;
            }

            mData = new MergeSource();

            mData.ancestorCsetId = br.ReadInt64();
            mData.srcCsetId = br.ReadInt64();
            mData.dstCsetId = br.ReadInt64();
            mData.dstBrId = br.ReadInt64();

            mData.mergeOptions = (MergeOptions)br.ReadUInt32();

            mData.repInfo = SerializedObjectManager.DeserializeRepositoryInfo(br);

            bool bHasMerges = br.ReadBoolean();
            if (bHasMerges)
            {
                // Built with a null array only to hold the state that Deserialize then reads from
                // the stream.
                SerializedPendingMergeLinks serializedPendingMergeLinks = new SerializedPendingMergeLinks(
                    (PlasticPipe5.Codice.CM.Common.Merge.PendingMergeLink[])null);
                serializedPendingMergeLinks.Deserialize(br);
                mData.pendingMergeLinks = serializedPendingMergeLinks;
            }

            bool bHasConflicts = br.ReadBoolean();
            if (bHasConflicts)
            {
                MergeConflictArray conflicts = new MergeConflictArray();
                conflicts.Deserialize(br);
                mData.PreviousSolvedConflicts = conflicts;
            }

            bool bHasChanges = br.ReadBoolean();
            if (bHasChanges)
            {
                // Created with -1, a null node and false, then filled by Deserialize from the
                // stream.
                SerializedTreeChangedNode changedNodes = new SerializedTreeChangedNode(
                    -1, (PlasticPipe5.Codice.CM.Common.Tree.ChangedNode)null, false);
                changedNodes.Deserialize(br);
                mData.wkChanges = changedNodes;
            }
        }

        MergeSource mData = null;
    }
}
