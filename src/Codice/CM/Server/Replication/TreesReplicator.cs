/*
 * Collects what a tree replication touches as callbacks arrive from the tree reader. Each
 * processed revision is added to the shared replicated-objects dictionary, where the first entry
 * for an object id stays. Its changeset, branch and item ids are gathered into dictionaries used
 * as sets, with null values. Parent revisions not yet replicated, and revisions seen only as
 * references, go into RevisionIdsToCheck for the caller to resolve. Progress is set from a running
 * revision count and a running tree count.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class TreesReplicator : ITreeRevisionsReplicator
    {
        Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects;
        ReplicatorProgress mProgress;

        uint mRevsCount = 0;
        long mReadTrees = 0;

        internal uint ReadRevsCount { get { return mRevsCount; } }

        internal ICollection<long> RevisionItemIds { get { return mRevisionItemIds.Keys; } }

        internal Dictionary<long, object> RevisionBranchIds { get { return mRevisionBranchIds; } }

        internal ICollection<long> RevisionIdsToCheck { get { return mRevisionIdsToCheck.Keys; } }

        internal ICollection<long> ReferencedChangesets { get { return mReferencedChangesets.Keys; } }

        Dictionary<long, object> mRevisionBranchIds = new Dictionary<long, object>();
        Dictionary<long, object> mRevisionItemIds = new Dictionary<long, object>();
        Dictionary<long, object> mReferencedChangesets = new Dictionary<long, object>();
        Dictionary<long, object> mRevisionIdsToCheck = new Dictionary<long, object>();

        internal TreesReplicator(
            RepId repId,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ReplicatorProgress progress)
        {
            mReplicatedObjects = replicatedObjects;
            mProgress = progress;
        }

        void ITreeRevisionsReplicator.ProcessRevision(RevisionInfo revInfo, int ownerId)
        {
            // The counter is incremented before reporting, so the first revision reports 1.
            mProgress.Set(++mRevsCount);

            ReplicatedObjectInfoPusher replicated = new ReplicatedObjectInfoPusher();
            replicated.ObjectId = revInfo.Id;
            replicated.seidId = ownerId;
            replicated.bIsReference = false;

            // An empty GUID leaves the pusher's GUID unset rather than copying Guid.Empty.
            if (revInfo.GUID != Guid.Empty)
                replicated.GUID = revInfo.GUID;

            AddReplicatedRevision(replicated);

            mReferencedChangesets[revInfo.Changeset] = null;

            mRevisionBranchIds[revInfo.BranchId] = null;

            mRevisionItemIds[revInfo.ItemId] = null;

            // A ParentId of -1 means there is no parent, so there is nothing to check.
            if (revInfo.ParentId == -1)
                return;

            // Parents already replicated need no check; the test uses only what has been added so
            // far, so an entry stays even if its parent is processed later.
            if (mReplicatedObjects.ContainsKey(revInfo.ParentId))
                return;

            mRevisionIdsToCheck[revInfo.ParentId] = null;
        }

        void ITreeRevisionsReplicator.ProcessRevisionReference(long revId)
        {
            mRevisionIdsToCheck[revId] = null;
        }

        void ITreeRevisionsReplicator.NotifyNewReadTree()
        {
            mProgress.Set(++mReadTrees);
        }

        /// <summary>
        /// The first entry wins, so a revision added earlier is never replaced.
        /// </summary>
        void AddReplicatedRevision(ReplicatedObjectInfoPusher replicated)
        {
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);
        }
    }
}
