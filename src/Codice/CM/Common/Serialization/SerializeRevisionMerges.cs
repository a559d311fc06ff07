/*
 * Writes and reads an array of RevisionMerge records together with the merge links they refer to.
 * Serialize collects the distinct valid links by Id and writes each one once, then writes every
 * revision merge with only its link Id. Deserialize rebuilds an Id-keyed table of links and
 * resolves each merge's Id through it. A null array is encoded as a links count of -1 and decodes
 * back to null.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    internal static class SerializeRevisionMerges
    {
        /// <summary>
        /// Layout is the links count (or -1), each link, the merges count, then each merge. Every
        /// RevisionMerge needs a non-null Link, because both GetLinks and WriteRevisionMerge read
        /// it.
        /// </summary>
        internal static void Serialize(RevisionMerge[] revisionMerges, PlasticBinaryWriter bw)
        {
            if (revisionMerges == null)
            {
                // Special case to allow calls to Serialize method with null
                // when links is not really null
                bw.WriteInt32(-1);
                return;
            }

            ICollection<MergeLinkRealizationInfo> links = GetLinks(revisionMerges);

            bw.WriteInt32(links.Count);

            // The manager is needed only when there is at least one link. WriteLink is called only
            // inside the loop below, so the null case is never used.
            SerializedObjectManager serializator = links.Count > 0 ?
                new SerializedObjectManager(null, false, false) : null;

            foreach (MergeLinkRealizationInfo link in links)
            {
                WriteLink(link, bw, serializator);
            }

            // Every merge is written, including those whose link GetLinks skipped. Their link Id
            // is still written and resolves to no link on read.
            bw.WriteInt32(revisionMerges.Length);

            foreach (RevisionMerge revMerge in revisionMerges)
            {
                WriteRevisionMerge(revMerge, bw);
            }
        }


        internal static RevisionMerge[] Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty array, unlike the -1 marker, which yields null.
            if (br == null)
            {
                return new RevisionMerge[0];
            }

            int linksCount = br.ReadInt32();

            // Special case sent to allow calls with null from Serialize method
            // when links is not really null
            if (linksCount == -1)
            {
                return null;
            }

            Dictionary<long, MergeLinkRealizationInfo> links = new Dictionary<long, MergeLinkRealizationInfo>();

            SerializedObjectManager serializator = linksCount > 0 ?
                new SerializedObjectManager(null, false, false) : null;

            for (int n = 0; n < linksCount; n++)
            {
                MergeLinkRealizationInfo link = ReadLink(br, serializator);
                // Add throws on a repeated Id; the writer emits each Id once. ReadLink can return
                // null for the -5 marker, and that link is skipped.
                if (link == null)
                {
                    continue;
                }
                links.Add(link.Id, link);
            }

            // The merges count follows the links section, in the same order Serialize writes them.
            int count = br.ReadInt32();

            RevisionMerge[] revMerges = new RevisionMerge[count];

            if (count == 0)
            {
                return revMerges;
            }

            for (int n = 0; n < count; n++)
            {
                revMerges[n] = ReadRevisionMerge(br, links);
            }

            return revMerges;
        }

        static void WriteRevisionMerge(RevisionMerge revMerge, PlasticBinaryWriter bw)
        {
            bw.WriteInt64(revMerge.SrcRevId);
            bw.WriteInt64(revMerge.DstRevId);
            bw.WriteInt16((short)revMerge.Type);
            // Only the Id is written here, because the link body was already written once in the
            // links section.
            bw.WriteInt64(revMerge.Link.Id);
        }

        static void WriteLink(MergeLinkRealizationInfo link, PlasticBinaryWriter bw, SerializedObjectManager serializator)
        {
            serializator.SerializeRepObjectInfo(link, bw);
            bw.WriteInt64(link.IdLink);
            bw.WriteString(link.LinkName);
            serializator.SerializeChangesetInfo(link.SourceObject as ChangesetInfo, bw);
            serializator.SerializeChangesetInfo(link.DestinationObject as ChangesetInfo, bw);
            // BaseObject is optional and gets a presence flag, while source and destination are
            // always written.
            bw.WriteBool(link.BaseObject != null);
            if (link.BaseObject != null)
            {
                serializator.SerializeChangesetInfo(link.BaseObject as ChangesetInfo, bw);
            }
        }

        static RevisionMerge ReadRevisionMerge(PlasticBinaryReader br, Dictionary<long, MergeLinkRealizationInfo> links)
        {
            RevisionMerge revMerge = new RevisionMerge();

            revMerge.SrcRevId = br.ReadInt64();
            revMerge.DstRevId = br.ReadInt64();
            revMerge.Type = (MergeChangeType)br.ReadInt16();

            long id = br.ReadInt64();
            MergeLinkRealizationInfo link;
            // TryGetValue leaves link null when the Id was absent from the links section, so Link
            // can be null after a round trip. Example: merges with link Ids 7, 7 and 9, where link
            // 9 has no name, source or destination, write one link (7) and three merges. On read,
            // the first two merges share one link object and the third gets null.
            links.TryGetValue(id, out link);
            revMerge.Link = link;

            return revMerge;
        }

        static MergeLinkRealizationInfo ReadLink(PlasticBinaryReader br, SerializedObjectManager serializator)
        {
            MergeLinkRealizationInfo link = new MergeLinkRealizationInfo();

            serializator.DeserializeRepObjectInfo(link, br);
            if (link.Id == -5)
            {
                // SerializedObjectManager.DeserializeRepObjectInfo special case
                // return null instead of link to avoid link without data
                return null;
            }

            link.IdLink = br.ReadInt64();
            link.LinkName = br.ReadString();
            link.SourceObject = serializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            link.DestinationObject = serializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            if (br.ReadBoolean())
            {
                link.BaseObject = serializator.DeserializeChangesetInfo(br) as ChangesetInfo;
            }

            return link;
        }

        /// <summary>
        /// Deduplicates by Id so that each link is written once, and the first link seen for an Id
        /// is kept. The order of Values does not matter, because the reader looks links up by Id.
        /// </summary>
        static ICollection<MergeLinkRealizationInfo> GetLinks(RevisionMerge[] revisionMerges)
        {
            Dictionary<long, MergeLinkRealizationInfo> links =
                new Dictionary<long, MergeLinkRealizationInfo>();

            foreach (RevisionMerge revisionMerge in revisionMerges)
            {
                if (string.IsNullOrEmpty(revisionMerge.Link.LinkName) &&
                    revisionMerge.Link.SourceObject == null &&
                    revisionMerge.Link.DestinationObject == null)
                {
                    // Invalid merge link
                    continue;
                }

                if (!links.ContainsKey(revisionMerge.Link.Id))
                {
                    links.Add(revisionMerge.Link.Id, revisionMerge.Link);
                }
            }

            return links.Values;
        }
    }
}
