/*
 * Writes and reads an array of pending merge links in a fixed binary layout. The layout is a
 * count, then for each link its merge type byte, base and source changeset ids, and a counted list
 * of revision merges. Each revision merge is stored as item, source revision id and a type short.
 * Read mirrors Write field for field, so any change to widths or order must be made on both sides.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

using PlasticPipe5.Codice.CM.Common.Merge;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedPendingMergeLinks : SerializationBase
    {
        /// <summary>
        /// This is the constructor form that .NET ISerializable deserialization calls; the work is
        /// left to the base class.
        /// </summary>
        protected SerializedPendingMergeLinks(
            SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public SerializedPendingMergeLinks(PendingMergeLink[] data)
        {
            mData = data;
        }

        public PendingMergeLink[] Data
        {
            get { return mData; }
        }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array is written as count 0, so it reads back as an empty array, not null.
            if (mData == null)
            {
                bw.WriteInt(0);
                return;
            }

            bw.WriteInt(Data.Length);
            foreach (PendingMergeLink link in Data)
                Write(link, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty array without reading anything.
            if (br == null)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            int listCount = br.ReadInt32();

            List<PendingMergeLink> list = new List<PendingMergeLink>();

            for (int i = 0; i < listCount; i++)
            {
                list.Add(Read(br));
            }

            mData = list.ToArray();
        }

        private void Write(PendingMergeLink link, PlasticBinaryWriter bw)
        {
            bw.WriteByte((byte)link.MergeType);
            bw.WriteLong(link.BaseChangesetId);
            bw.WriteLong(link.SourceChangesetId);

            // When HasRevisionMerges is false, only a zero count follows the header fields.
            if (link.HasRevisionMerges == false)
            {
                bw.WriteInt(0);
                return;
            }

            bw.WriteInt(link.RevisionMerges.Length);

            foreach (MergeChange revMerge in link.RevisionMerges)
                Write(revMerge, bw);
        }

        private void Write(MergeChange revMerge, PlasticBinaryWriter bw)
        {
            // Item is widened to long to match the ReadInt64 in ReadRevisionMerge.
            bw.WriteLong((long)revMerge.Item);
            bw.WriteLong(revMerge.SourceRevisionId);
            bw.WriteShort((short)revMerge.Type);
        }

        PendingMergeLink Read(PlasticBinaryReader br)
        {
            MergeType mergeType = (MergeType)br.ReadByte();
            long baseCSId = br.ReadInt64();
            long srcCSId = br.ReadInt64();

            int revisionMergesCount = br.ReadInt32();

            // A zero count selects the constructor without revision merges, so every link written
            // with count 0 comes back in that form.
            if (revisionMergesCount == 0)
                return new PendingMergeLink(baseCSId, srcCSId, mergeType);

            List<MergeChange> list = new List<MergeChange>();

            for (int i = 0; i < revisionMergesCount; i++)
            {
                list.Add(ReadRevisionMerge(br));
            }

            return new PendingMergeLink(baseCSId, srcCSId, mergeType, list.ToArray());
        }

        MergeChange ReadRevisionMerge(PlasticBinaryReader br)
        {
            long item = br.ReadInt64();
            long srcRevId = br.ReadInt64();

            MergeChangeType mergeType = (MergeChangeType)br.ReadInt16();

            return new MergeChange(item, srcRevId, mergeType);
        }

        PendingMergeLink[] mData = null;
    }
}
