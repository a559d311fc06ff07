/*
 * Writes and reads revision merges together with the merge links they point to. Serialize first
 * writes a deduplicated table of links, then each merge with its link reduced to an id.
 * Deserialize reads the table into a dictionary before the merges, so each merge's id can be
 * turned back into the shared link object. Links and their changesets go through a
 * SerializedObjectManager, while merge fields are written directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedRevisionMerges : SerializationBase
    {
        protected SerializedRevisionMerges(
            SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public SerializedRevisionMerges(RevisionMerge[] data)
        {
            mData = data;
        }

        public RevisionMerge[] Data
        {
            get { return mData; }
        }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt(0);
                return;
            }

            // Links must come before merges in the stream, because Deserialize needs the full
            // table to resolve the merge link ids.
            ICollection<LinkRealizationInfo> links = GetLinks();

            bw.WriteInt(links.Count);
            // The foreach casts each collected link to MergeLinkRealizationInfo, so any other
            // LinkRealizationInfo subtype throws InvalidCastException here.
            foreach (MergeLinkRealizationInfo link in links)
                Write(link, bw);

            bw.WriteInt(Data.Length);
            foreach (RevisionMerge revMerge in Data)
                Write(revMerge, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new RevisionMerge[0];
                return;
            }

            int linksCount = br.ReadInt32();

            Dictionary<long, MergeLinkRealizationInfo> links =
                new Dictionary<long, MergeLinkRealizationInfo>();

            for (int i = 0; i < linksCount; i++)
            {
                MergeLinkRealizationInfo link = Read(br);
                // Add throws on a repeated id; GetLinks keeps ids unique on the writing side.
                links.Add(link.Id, link);
            }

            int listCount = br.ReadInt32();

            List<RevisionMerge> list = new List<RevisionMerge>();

            for (int i = 0; i < listCount; i++)
            {
                list.Add(Read(br, links));
            }

            mData = list.ToArray();
        }

        void Write(RevisionMerge revMerge, PlasticBinaryWriter bw)
        {
            bw.WriteLong(revMerge.SrcRevId);
            bw.WriteLong(revMerge.DstRevId);
            bw.WriteShort((short)revMerge.Type);
            bw.WriteLong(revMerge.Link.Id);
        }

        void Write(MergeLinkRealizationInfo link, PlasticBinaryWriter bw)
        {
            mSerializator.SerializeRepObjectInfo(link, bw);

            bw.WriteLong(link.IdLink);
            bw.WriteString(link.LinkName);

            mSerializator.SerializeChangesetInfo(link.SourceObject as ChangesetInfo, bw);
            mSerializator.SerializeChangesetInfo(link.DestinationObject as ChangesetInfo, bw);
            // A presence flag comes before the optional base changeset. Source and destination are
            // written in every case.
            bw.WriteBool(link.BaseObject != null);
            if (link.BaseObject != null)
                mSerializator.SerializeChangesetInfo(link.BaseObject as ChangesetInfo, bw);
        }

        private RevisionMerge Read(
            PlasticBinaryReader br,
            Dictionary<long, MergeLinkRealizationInfo> links)
        {
            RevisionMerge revMerge = new RevisionMerge();

            revMerge.SrcRevId = br.ReadInt64();
            revMerge.DstRevId = br.ReadInt64();
            revMerge.Type = (MergeChangeType)br.ReadInt16();

            long idLink = br.ReadInt64();

            // An id missing from the table leaves Link null. That is how merges whose links
            // GetLinks skipped come back.
            links.TryGetValue(idLink, out revMerge.Link);

            return revMerge;
        }

        MergeLinkRealizationInfo Read(PlasticBinaryReader br)
        {
            // A null result ends the read before the link's own fields are consumed.
            RepObjectInfo roi = mSerializator.DeserializeRepObjectInfo(br) as RepObjectInfo;
            if (roi == null)
                return null;

            MergeLinkRealizationInfo link =
                new MergeLinkRealizationInfo();

            SerializedObjectManager.CopyRepObject(roi, link);

            link.IdLink = br.ReadInt64();
            link.LinkName = br.ReadString();

            link.SourceObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            link.DestinationObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            if (br.ReadBoolean())
                link.BaseObject = mSerializator.DeserializeChangesetInfo(br) as ChangesetInfo;

            return link;
        }

        private ICollection<LinkRealizationInfo> GetLinks()
        {
            Dictionary<long, LinkRealizationInfo> links =
                new Dictionary<long, LinkRealizationInfo>();

            foreach (RevisionMerge revMerge in Data)
            {
                // Links with no name and neither source nor destination are left out of the table.
                // For example, merges over links 7, 7 and an empty one write a single link 7,
                // while all three merges are still written. Every merge must have a non-null Link.
                if (string.IsNullOrEmpty(revMerge.Link.LinkName) &&
                    revMerge.Link.SourceObject == null &&
                    revMerge.Link.DestinationObject == null)
                {
                    continue;
                }

                // Deduplication is by Id, and the first merge's link object is the one kept.
                if (!links.ContainsKey(revMerge.Link.Id))
                    links.Add(revMerge.Link.Id, (LinkRealizationInfo)revMerge.Link);
            }

            return links.Values;
        }

        RevisionMerge[] mData = null;

        SerializedObjectManager mSerializator = new SerializedObjectManager(null, false, false);
    }
}
