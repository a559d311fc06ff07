/*
 * Writes and reads an array of pending merge links in a fixed binary layout. The stream holds an
 * Int32 link count, then for each link a merge type byte, the base and source changeset ids as
 * Int64, and an Int32 count of revision merges. Each revision merge is stored as an Int64 item id,
 * an Int64 source revision id and an Int16 change type. Read mirrors Write field by field, so the
 * two must change together.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common.Merge;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class SerializedPendingMergeLinks : SerializationBase
    {
        public PendingMergeLink[] Data { get { return mData; } }

        public SerializedPendingMergeLinks(PendingMergeLink[] data)
        {
            mData = data;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array is written as a zero count, so it reads back as an empty array rather
            // than null.
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(Data.Length);
            foreach (PendingMergeLink link in Data)
                Write(link, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            int linksCount = br.ReadInt32();

            // A count of zero or less yields an empty array without reading any further.
            if (linksCount <= 0)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            List<PendingMergeLink> links = new List<PendingMergeLink>();
            for (int i = 0; i < linksCount; i++)
            {
                links.Add(Read(br));
            }
            mData = links.ToArray();
        }

        void Write(PendingMergeLink link, PlasticBinaryWriter bw)
        {
            bw.WriteByte((byte)link.MergeType);
            bw.WriteInt64(link.BaseChangesetId);
            bw.WriteInt64(link.SourceChangesetId);

            // A link without revision merges writes a count of 0, and Read then uses the
            // constructor that takes no revision merges.
            if (!link.HasRevisionMerges)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(link.RevisionMerges.Length);
            foreach (MergeChange revMerge in link.RevisionMerges)
                Write(revMerge, bw);
        }

        void Write(MergeChange revMerge, PlasticBinaryWriter bw)
        {
            bw.WriteInt64((long)revMerge.Item);
            bw.WriteInt64(
                revMerge.SourceRevisionId);
            // The change type is narrowed to Int16 here, and ReadRevisionMerge widens it back.
            bw.WriteInt16((short)revMerge.Type);
        }

        PendingMergeLink Read(PlasticBinaryReader br)
        {
            MergeType mergeType = (MergeType)br.ReadByte();
            long baseChangesetId = br.ReadInt64();
            long srcChangesetId = br.ReadInt64();
            int revisionMergeCount = br.ReadInt32();

            if (revisionMergeCount <= 0)
            {
                return new PendingMergeLink(
                    baseChangesetId, srcChangesetId, mergeType);
            }

            List<MergeChange> revisionMerges = new List<MergeChange>();
            for (int i = 0; i < revisionMergeCount; i++)
            {
                revisionMerges.Add(ReadRevisionMerge(br));
            }

            return new PendingMergeLink(
                baseChangesetId, srcChangesetId, mergeType, revisionMerges.ToArray());
        }

        MergeChange ReadRevisionMerge(PlasticBinaryReader br)
        {
            long itemId = br.ReadInt64();
            long srcRevId = br.ReadInt64();
            MergeChangeType mergeType = (MergeChangeType)br.ReadInt16();

            return new MergeChange(itemId, srcRevId, mergeType);
        }

        PendingMergeLink[] mData;
    }
}
