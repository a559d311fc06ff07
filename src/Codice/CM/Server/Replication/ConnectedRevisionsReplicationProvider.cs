/*
 * Exposes the replicated changeset graph, stored in dictionaries keyed by changeset guid, through
 * IConnectedRevisionsProvider, so that merge algorithms can walk parents, children and merge
 * links. Guid.Empty serves as the null id, and queries on it return false, null, Empty or
 * UInt64.MaxValue. The depth of a changeset is its UTC timestamp in ticks, and the confidence
 * range is one static value shared by the process. Both cherry-pick queries return null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Replication
{
    public class ConnectedRevisionsReplicationProvider :
        IConnectedRevisionsProvider<Guid, ReplicatedMergeLink>
    {
        /// <summary>
        /// 864000000000 ticks of 100 ns each make one day.
        /// </summary>
        private const ulong DEFAULT_DEPTH_CONFIDENCE_RANGE = 864000000000UL;

        /// <summary>
        /// Because this is static, AvoidConfidenceRange or AvoidCondidanceRange zeroes the range
        /// for every instance in the process until ResetConfidenceRange is called.
        /// </summary>
        private static ulong mDepthConfidenceRange = DEFAULT_DEPTH_CONFIDENCE_RANGE;

        /// <summary>
        /// Keeps references to the data's dictionaries rather than copies, so later changes to them
        /// show up here.
        /// </summary>
        internal ConnectedRevisionsReplicationProvider(ReplicationConnectionsData data)
        {
            mChangesets = data.Changesets;
            mLinksFrom = data.LinksFrom;
            mChildren = data.Children;
        }

        public static void AvoidConfidenceRange()
        {
            mDepthConfidenceRange = 0;
        }

        public static void ResetConfidenceRange()
        {
            mDepthConfidenceRange = DEFAULT_DEPTH_CONFIDENCE_RANGE;
        }

        public bool ExistsCset(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return false;

            return mChangesets.ContainsKey(csetId);
        }

        public Guid GetParentId(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return Guid.Empty;

            ReplicatedChangesetInfo changeset;
            if (!mChangesets.TryGetValue(csetId, out changeset))
                return Guid.Empty;

            return changeset.ParentGUID;
        }

        /// <summary>
        /// Empty or unknown guids sort as deepest, with MaxValue, and the well-known changeset zero
        /// gives 0. Other changesets give the Ticks of their UTC timestamp, so later changesets get
        /// larger values.
        /// </summary>
        public ulong GetDepthCriterion(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return UInt64.MaxValue;

            if (csetId == InternalGuids.ChangesetZero)
                return 0;

            ReplicatedChangesetInfo changeset;
            if (!mChangesets.TryGetValue(csetId, out changeset))
                return UInt64.MaxValue;

            return (ulong)changeset.UtcTimeStamp.Ticks;
        }

        public ulong GetDepthConfidanceRange()
        {
            return mDepthConfidenceRange;
        }

        public static void AvoidCondidanceRange ()
        {
            mDepthConfidenceRange = 0;
        }

        /// <summary>
        /// Returns the stored list itself, or null when there is no entry. Callers must handle null
        /// and must not change the list.
        /// </summary>
        public List<Guid> GetChildrenChangesetsOf(Guid csetId)
        {   
            if (csetId == Guid.Empty)
                return null;
          
            List<Guid> res = null;
            mChildren.TryGetValue(csetId, out res);
            return res;
        }

        public List<ReplicatedMergeLink> FindMergeLinksFromChangeset(Guid csetId)
        {
            if (csetId == Guid.Empty)
               return null;

            List<ReplicatedMergeLink> links = null;
            mLinksFrom.TryGetValue(csetId, out links);
            return links;
        }

        public Guid GetLinkSource(ReplicatedMergeLink link)
        {
            return link.SrcCsetGUID;
        }

        public Guid GetLinkDestination(ReplicatedMergeLink link)
        {
            return link.DstCsetGUID;
        }

        public Guid GetNullId ()
        {
            return Guid.Empty;
        }

        /// <summary>
        /// This provider does not track cherry-pick links.
        /// </summary>
        public List<ReplicatedMergeLink> FindCherryPickingLinksFromChangeset(Guid csetId)
        {
            return null;
        }

        public List<ReplicatedMergeLink> FindCherryPickingSubtractiveLinksFromChangeset(Guid csetId)
        {
            return null;
        }

        public bool IsSameId(Guid csetIdA, Guid csetIdB)
        {
            return csetIdA == csetIdB;
        }

        public bool IsNullId(Guid csetId)
        {
            return IsSameId(GetNullId(), csetId);
        }

        Dictionary<Guid, ReplicatedChangesetInfo> mChangesets;
        Dictionary<Guid, List<ReplicatedMergeLink>> mLinksFrom;
        Dictionary<Guid, List<Guid>> mChildren;
    }
}
