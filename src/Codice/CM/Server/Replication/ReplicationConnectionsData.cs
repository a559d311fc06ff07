/*
 * Builds an in-memory graph of replicated changesets keyed by GUID in three maps: changesets by
 * GUID, merge links grouped by source changeset GUID, and child GUIDs grouped by parent GUID.
 * Instances come only from the two Build factories, which fill the maps through FillHashes, and
 * Combine folds another instance in. Every insertion passes through AddChangeset and
 * AddMergeToList, which skip entries already present, so adding the same data twice leaves the
 * maps unchanged.
 */
namespace Codice.CM.Server.Replication
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common.Replication;

    internal class ReplicationConnectionsData
    {
        internal Dictionary<Guid, Common.Replication.ReplicatedChangesetInfo> Changesets;
        /// <summary>
        /// A link whose source GUID is Guid.Empty is never stored here.
        /// </summary>
        internal Dictionary<Guid, List<ReplicatedMergeLink>> LinksFrom;
        /// <summary>
        /// Derived only from each changeset's ParentGUID, never from merge links.
        /// </summary>
        internal Dictionary<Guid, List<Guid>> Children;

        /// <summary>
        /// Private, so the only way to obtain an instance is through Build.
        /// </summary>
        ReplicationConnectionsData()
        {
            Changesets = new Dictionary<Guid, ReplicatedChangesetInfo>();
            LinksFrom = new Dictionary<Guid, List<ReplicatedMergeLink>>();
            Children = new Dictionary<Guid, List<Guid>>();
        }

        /// <summary>
        /// Merge links arrive with numeric changeset ids and are given GUIDs using only the
        /// changesets passed in the same call.
        /// </summary>
        internal static ReplicationConnectionsData Build(
            IList<Common.Replication.ReplicatedChangesetInfo > csets,
            IList<Common.MergeLink> mergeLinks)
        {
            ReplicationConnectionsData data = new ReplicationConnectionsData();
            data.FillHashes(csets, mergeLinks);
            return data;
        }

        internal static ReplicationConnectionsData Build(
            Common.ChangesetInfo dstHeadCset,
            List<Common.Replication.ReplicatedChangesetInfo> srcCsets,
            List<ReplicatedMergeLink> mergeLinks,
            ISourceChangesetIdToGuidResolver guidResolver)
        {
            ReplicationConnectionsData data = new ReplicationConnectionsData();

            // The destination head goes in first, so if a source changeset has the same GUID, the
            // head's entry is kept and the source one is skipped.
            data.AddChangeset(dstHeadCset, guidResolver);
            data.FillHashes(srcCsets, mergeLinks);

            return data;
        }

        /// <summary>
        /// Children from the other instance are not copied directly; they are rebuilt only for
        /// changesets whose GUIDs are new to this instance.
        /// </summary>
        internal void Combine(ReplicationConnectionsData data)
        {
            foreach(Common.Replication.ReplicatedChangesetInfo cset in data.Changesets.Values)
                AddChangeset(cset);

            foreach(List<ReplicatedMergeLink> fromChangeset in data.LinksFrom.Values)
                foreach(ReplicatedMergeLink link in fromChangeset)
                    AddMergeToList(link);
        }

        void FillHashes(
            IList<Common.Replication.ReplicatedChangesetInfo> csets,
            IList<ReplicatedMergeLink> mergeLinks)
        {
            // With no changesets, merge links are dropped as well, even when some are given.
            if (csets == null || csets.Count == 0)
                return;

            foreach(Common.Replication.ReplicatedChangesetInfo cset in csets)
                AddChangeset(cset);

            if (mergeLinks == null)
                return;

            foreach(ReplicatedMergeLink mergeLink in mergeLinks)
                AddMergeToList(mergeLink);
        }

        void FillHashes(
            IList<Common.Replication.ReplicatedChangesetInfo> csets,
            IList<Common.MergeLink> mergeLinks)
        {
            if (csets == null || csets.Count == 0)
                return;

            if (mergeLinks == null)
                mergeLinks = new Common.MergeLink[0];

            // Every changeset id named by any link starts out mapped to Guid.Empty. For example,
            // take a link 10→12 where only changeset 12 is supplied: the link gets an empty source
            // GUID and the real GUID of 12, and AddMergeToList then discards it.
            Dictionary<long, Guid> tmpGuids = new Dictionary<long, Guid>();

            foreach (Common.MergeLink mergeLink in mergeLinks)
            {
                if (!tmpGuids.ContainsKey(mergeLink.SrcCsetId))
                    tmpGuids.Add(mergeLink.SrcCsetId, Guid.Empty);

                if (!tmpGuids.ContainsKey(mergeLink.DstCsetId))
                    tmpGuids.Add(mergeLink.DstCsetId, Guid.Empty);
            }

            foreach (Common.Replication.ReplicatedChangesetInfo cset in csets)
            {
                AddChangeset(cset);

                // Only ids referenced by some link receive a GUID; other changesets are stored but
                // never looked up here.
                if (tmpGuids.ContainsKey(cset.ChangesetId))
                    tmpGuids[cset.ChangesetId] = cset.GUID;
            }

            foreach (Common.MergeLink mergeLink in mergeLinks)
            {
                ReplicatedMergeLink repMergeLink = new ReplicatedMergeLink();

                repMergeLink.SrcCsetGUID = tmpGuids[mergeLink.SrcCsetId];
                repMergeLink.DstCsetGUID = tmpGuids[mergeLink.DstCsetId];
                repMergeLink.SrcCsetId = mergeLink.SrcCsetId;
                repMergeLink.DstCsetId = mergeLink.DstCsetId;

                AddMergeToList(repMergeLink);
            }
        }

        void AddChangeset(Common.ChangesetInfo cs, ISourceChangesetIdToGuidResolver guidResolver)
        {
            ReplicatedChangesetInfo replicatedCset = ReplicatedChangesetInfoBuilder.Build(
                cs, guidResolver.GetGuidFromSourceObjectId(cs.ParentId));

            AddChangeset(replicatedCset);
        }

        void AddChangeset(ReplicatedChangesetInfo cset)
        {
            // The first changeset seen with a given GUID wins; a later duplicate adds neither a
            // changeset nor a child entry.
            if (Changesets.ContainsKey(cset.GUID))
                return;

            Changesets.Add(cset.GUID, cset);

            AddChildToList(cset);
        }

        void AddMergeToList(ReplicatedMergeLink merge)
        {
            if (merge.SrcCsetGUID == Guid.Empty)
                return;

            List<ReplicatedMergeLink> links;

            if (!LinksFrom.TryGetValue(merge.SrcCsetGUID, out links))
            {
                links = new List<ReplicatedMergeLink>();
                LinksFrom[merge.SrcCsetGUID] = links;
            }

            if (links.Contains(merge))
                return;

            links.Add(merge);
        }

        void AddChildToList(ReplicatedChangesetInfo child)
        {
            // Root changesets, and changesets without a GUID, are left out of Children.
            if (child.GUID == Guid.Empty || child.ParentGUID == Guid.Empty)
                return;

            List<Guid> children;

            if (!Children.TryGetValue(child.ParentGUID, out children))
            {
                children = new List<Guid>();
                Children[child.ParentGUID] = children;
            }

            if (children.Contains(child.GUID))
                return;

            children.Add(child.GUID);
        }
    }

    public class ReplicatedMergeLink : Common.MergeLink
    {
        public Guid SrcCsetGUID;
        public Guid DstCsetGUID;

        public ReplicatedMergeLink ()
        {
        }
    }
}
