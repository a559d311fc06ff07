/*
 * Compares branch heads in a local and a remote repository, each reached through an
 * IReplicationSyncProvider, and reports which branches have changesets to pull or push.
 * GetSynchronizationStatus runs its phases in a fixed order, and they pass results through
 * instance fields. ProcessHeadsChanges sorts branches into new-local, new-remote and changed
 * lists. The direction phase works out which side of each changed branch moved, and the candidates
 * phase collects changesets per side. Finally, new-object info from both providers is merged into
 * PendingBranch records, and the next call overwrites the fields.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class ReplicationSynchronizer
    {
        /// <summary>
        /// The roles matter: changesets found on the local provider become outgoing in the result,
        /// and those found on the remote provider become incoming.
        /// </summary>
        public ReplicationSynchronizer(
            IReplicationSyncProvider localProvider,
            IReplicationSyncProvider remoteProvider)
        {
            mLocalProvider = localProvider;
            mRemoteProvider = remoteProvider;
        }

        /// <summary>
        /// The phases must run in this order because later ones read mChangedBranches and the
        /// candidate flags written by earlier ones. Branches in the result is null when neither
        /// side has a new branch nor a changed branch to report. Source always describes the remote
        /// repository.
        /// </summary>
        public ReplicationSyncStatus GetSynchronizationStatus(BranchesFilter filter)
        {
            //Phase 1: Process heads changes.
            ProcessHeadsChanges(filter);

            //Phase 2: Determine the pending changes synchronizations direction.
            ObtainPendingChangesetsDirection();

            //Phase 3: Obtain pending changesets candidates.
            ObtainPendingChangesets();

            //Phase 4: Get Branches Info:
            List<PendingBranch> branchesInfo = GetPendingBranchesInfo();

            //Phase 5: Build Result:
            var result = new ReplicationSyncStatus();
            result.Source = GetReplicationSource(mRemoteProvider.GetRepositoryInfo());
            result.Branches = branchesInfo;
            return result;
        }

        /// <summary>
        /// Example: local heads {A:h1, B:h2, D:h5} and remote heads {A:h1, B:h3, C:h4} give changed
        /// branch B (local h2, remote h3), new remote branch C and new local branch D. A is skipped
        /// because its heads match.
        /// </summary>
        void ProcessHeadsChanges(BranchesFilter filter)
        {
            // Elapsed time comes from TickCount, and the finally block logs it even when a
            // provider call throws.
            int iStart = Environment.TickCount;

            try
            {
                // The lists are recreated on every call so results from a previous status request
                // don't carry over.
                mNewLocalBranches = new List<Guid>();
                mNewRemoteBranches = new List<Guid>();
                mChangedBranches = new List<ChangedBranch>();

                Dictionary<Guid, Guid> localHeadsByBranchCache = 
                    BuildHeadsByBranchCache(mLocalProvider.GetBranchesHeads(filter));
                Dictionary<Guid, Guid> remoteHeadsByBranchCache =
                    BuildHeadsByBranchCache(mRemoteProvider.GetBranchesHeads(filter));

                foreach (Guid remoteBranchGuid in remoteHeadsByBranchCache.Keys)
                {
                    if (!localHeadsByBranchCache.ContainsKey(remoteBranchGuid))
                    {
                        mNewRemoteBranches.Add(remoteBranchGuid);
                        continue;
                    }

                    Guid remoteHead = remoteHeadsByBranchCache[remoteBranchGuid];
                    Guid localHead = localHeadsByBranchCache[remoteBranchGuid];

                    if (remoteHead == localHead)
                    {
                        continue;
                    }

                    ChangedBranch branch = new ChangedBranch();
                    branch.Branch = remoteBranchGuid;
                    branch.LocalHead = localHead;
                    branch.RemoteHead = remoteHead;

                    mChangedBranches.Add(branch);
                }

                foreach (Guid localBranchGuid in localHeadsByBranchCache.Keys)
                {
                    if (!remoteHeadsByBranchCache.ContainsKey(localBranchGuid))
                    {
                        mNewLocalBranches.Add(localBranchGuid);
                    }
                }
            }
            finally
            {
                mLog.DebugFormat("ProcessHeadsChanges time {0} ms",
                    Environment.TickCount - iStart);
            }
        }

        /// <summary>
        /// Maps branch GUID to head changeset GUID. Null or empty input yields an empty map, so
        /// every branch on the other side then counts as new. Dictionary.Add throws if one branch
        /// appears twice in the heads.
        /// </summary>
        Dictionary<Guid, Guid> BuildHeadsByBranchCache(IList<BranchHead> heads)
        {
            Dictionary<Guid, Guid> result = new Dictionary<Guid, Guid>();

            if (heads == null || heads.Count == 0)
            {
                return result;
            }

            foreach (BranchHead brHead in heads)
            {
                result.Add(brHead.Branch, brHead.Changeset);
            }

            return result;
        }

        /// <summary>
        /// Each changed branch starts with both flags true. If the remote already has the local
        /// head, the local side holds nothing new, so the locally-changed flag is cleared; the same
        /// holds the other way round. Example: local h2, remote h3, and the remote knows h2, so the
        /// branch is only remotely changed and its changes are incoming. If neither side knows the
        /// other's head, both flags stay set.
        /// </summary>
        void ObtainPendingChangesetsDirection()
        {
            int iStart = Environment.TickCount;

            try
            {
                if (mChangedBranches.Count == 0)
                {
                    return;
                }

                // The heads are deduplicated so each provider is asked once, in a single batch,
                // for all heads of the other side.
                List<Guid> localHeads = new List<Guid>();
                List<Guid> remoteHeads = new List<Guid>();

                foreach (ChangedBranch changedBranch in mChangedBranches)
                {
                    if (!remoteHeads.Contains(changedBranch.RemoteHead))
                    {
                        remoteHeads.Add(changedBranch.RemoteHead);
                    }

                    if (!localHeads.Contains(changedBranch.LocalHead))
                    {
                        localHeads.Add(changedBranch.LocalHead);
                    }
                }

                var existingOnRemote = mRemoteProvider.GetExistingCsets(localHeads);
                var existingOnLocal = mLocalProvider.GetExistingCsets(remoteHeads);

                foreach (ChangedBranch changedBranch in mChangedBranches)
                {
                    if (existingOnRemote.Contains(changedBranch.LocalHead))
                    {
                        changedBranch.bIsLocallyChanged = false;
                    }

                    if (existingOnLocal.Contains(changedBranch.RemoteHead))
                    {
                        changedBranch.bIsRemotellyChanged = false;
                    }
                }
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesetsDirection time {0} ms",
                    Environment.TickCount - iStart);
            }
        }

        /// <summary>
        /// Locally changed branches are asked of the local provider, given the remote repository
        /// GUID. That result is then passed through the remote provider's FilterCandidates, which
        /// replaces it, and the remote direction mirrors this. A side with no changed branches
        /// keeps a null info list, so GetCandidates returns null for it.
        /// </summary>
        void ObtainPendingChangesets()
        {
            int iStart = Environment.TickCount;

            try
            {
                if (mChangedBranches.Count == 0)
                {
                    return;
                }

                List<Guid> locallyChangedBranches = new List<Guid>();
                List<Guid> remotellyChangedBranches = new List<Guid>();

                foreach (ChangedBranch br in mChangedBranches)
                {
                    if (br.bIsLocallyChanged && !locallyChangedBranches.Contains(br.Branch))
                    {
                        locallyChangedBranches.Add(br.Branch);
                    }

                    if (br.bIsRemotellyChanged && !remotellyChangedBranches.Contains(br.Branch))
                    {
                        remotellyChangedBranches.Add(br.Branch);
                    }
                }

                List<BranchCandidates> locallyChangedBranchesInfo = null;

                if (locallyChangedBranches.Count > 0)
                {
                    // The second argument is the other repository's GUID, not the GUID of the
                    // repository being queried.
                    locallyChangedBranchesInfo = mLocalProvider.GetBranchesCandidates(
                        locallyChangedBranches,
                        mRemoteProvider.GetRepositoryInfo().GUID);
                    locallyChangedBranchesInfo = mRemoteProvider.FilterCandidates(locallyChangedBranchesInfo);
                }

                List<BranchCandidates> remotellyChangedBranchesInfo = null;

                if (remotellyChangedBranches.Count > 0)
                {
                    remotellyChangedBranchesInfo = mRemoteProvider.GetBranchesCandidates(
                        remotellyChangedBranches,
                        mLocalProvider.GetRepositoryInfo().GUID);
                    remotellyChangedBranchesInfo = mLocalProvider.FilterCandidates(remotellyChangedBranchesInfo);
                }

                foreach (ChangedBranch br in mChangedBranches)
                {
                    if (br.bIsLocallyChanged)
                    {
                        br.LocalCandidates = GetCandidates(br.Branch, locallyChangedBranchesInfo);
                    }

                    if (br.bIsRemotellyChanged)
                    {
                        br.RemoteCandidates = GetCandidates(br.Branch, remotellyChangedBranchesInfo);
                    }
                }
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesets time {0} ms",
                    Environment.TickCount - iStart);
            }
        }

        /// <summary>
        /// Does a linear search for the first entry matching the branch. It returns null when the
        /// list is null, the branch is absent or its changeset list is empty, so callers read null
        /// as nothing pending.
        /// </summary>
        IList<Guid> GetCandidates(Guid brGuid, IList<BranchCandidates> branchesCandidates)
        {
            if (branchesCandidates == null)
            {
                return null;
            }

            foreach (BranchCandidates branch in branchesCandidates)
            {
                if (branch.Branch != brGuid)
                {
                    continue;
                }

                if (branch.Changesets == null || branch.Changesets.Count == 0)
                {
                    return null;
                }

                return branch.Changesets;
            }
            return null;
        }
        /// <summary>
        /// Local info is fetched before remote info. The log label differs from the method name.
        /// </summary>
        List<PendingBranch> GetPendingBranchesInfo()
        {
            int iStart = Environment.TickCount;
            try
            {
                SyncNewObjectsInfoResponse localInfo = GetLocalInfo();
                SyncNewObjectsInfoResponse remoteInfo = GetRemoteInfo();
                return GetPendingBranchesInfo(localInfo, remoteInfo);
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesetsInfo time {0} ms",
                    Environment.TickCount - iStart);
            }
        }

        /// <summary>
        /// Asks the local provider about new local branches and about every changed branch,
        /// whatever its direction. Empty lists are sent as null, and when both are empty the
        /// provider is not called and null is returned. Changesets of new local branches that the
        /// remote already has are then removed.
        /// </summary>
        SyncNewObjectsInfoResponse GetLocalInfo()
        {
            SyncNewObjectsInfoRequest request = new SyncNewObjectsInfoRequest();
            request.NewBranches = new List<Guid>();
            request.Branches = new List<Guid>();

            foreach (Guid newBranch in mNewLocalBranches)
            {
                request.NewBranches.Add(newBranch);
            }

            foreach (ChangedBranch changedBranch in mChangedBranches)
            {
                request.Branches.Add(changedBranch.Branch);
            }

            if (request.NewBranches.Count == 0)
            {
                request.NewBranches = null;
            }

            if (request.Branches.Count == 0)
            {
                request.Branches = null;
            }

            if (request.NewBranches == null && request.Branches == null)
            {
                return null;
            }

            SyncNewObjectsInfoResponse newObjectsInfo = mLocalProvider.GetNewObjectsInfo(request);

            FilterNewBranchesChangesets(newObjectsInfo.NewBranches, mRemoteProvider);

            return newObjectsInfo;
        }

        /// <summary>
        /// Only new remote branches are requested here. Changed-branch info comes solely from the
        /// local response, and changesets the local side already has are stripped from the result.
        /// </summary>
        SyncNewObjectsInfoResponse GetRemoteInfo()
        {
            if (mNewRemoteBranches == null || mNewRemoteBranches.Count == 0)
            {
                return null;
            }

            SyncNewObjectsInfoRequest request = new SyncNewObjectsInfoRequest();
            request.NewBranches = new List<Guid>();
            request.Branches = null;

            foreach (Guid newBranch in mNewRemoteBranches)
            {
                request.NewBranches.Add(newBranch);
            }

            SyncNewObjectsInfoResponse newObjectsInfo = mRemoteProvider.GetNewObjectsInfo(request);

            FilterNewBranchesChangesets(newObjectsInfo.NewBranches, mLocalProvider);

            return newObjectsInfo;
        }

        /// <summary>
        /// Returns null only when both responses are null. Entries are appended in this order:
        /// changed branches, then new local branches as outgoing, then new remote branches as
        /// incoming.
        /// </summary>
        List<PendingBranch> GetPendingBranchesInfo(
            SyncNewObjectsInfoResponse localInfo,
            SyncNewObjectsInfoResponse remoteInfo)
        {
            if (localInfo == null && remoteInfo == null)
            {
                return null;
            }

            List<PendingBranch> pendingBranches = new List<PendingBranch>();

            AddChangedBranchesInfo(
                localInfo == null ? null : localInfo.Branches,
                pendingBranches);

            AddNewBranchesInfo(
                localInfo == null ? null : localInfo.NewBranches,
                pendingBranches,
                false);

            AddNewBranchesInfo(
                remoteInfo == null ? null : remoteInfo.NewBranches,
                pendingBranches,
                true);

            return pendingBranches;
        }

        /// <summary>
        /// A changed branch is added only if it has candidates in at least one direction and the
        /// local response returned its SyncBranchInfo. Remote candidates become incoming and local
        /// candidates become outgoing.
        /// </summary>
        void AddChangedBranchesInfo(
            IList<SyncBranchInfo> branches,
            List<PendingBranch> pendingBranches)
        {
            if (mChangedBranches == null)
            {
                return;
            }

            Dictionary<Guid, SyncBranchInfo> brInfoByGuid = BuildBrInfoByGuidCache(branches);
            if (brInfoByGuid == null || brInfoByGuid.Count == 0)
            {
                return;
            }

            foreach (ChangedBranch changedBranch in mChangedBranches)
            {
                if ((changedBranch.RemoteCandidates == null || changedBranch.RemoteCandidates.Count == 0) &&
                    (changedBranch.LocalCandidates == null || changedBranch.LocalCandidates.Count == 0))
                {
                    continue;
                }

                PendingBranch pendingBranch = new PendingBranch();

                if (!brInfoByGuid.TryGetValue(
                        changedBranch.Branch, out SyncBranchInfo brInfo))
                {
                    continue;
                }

                pendingBranch.Branch = brInfo;
                pendingBranch.IncommingChangesets = changedBranch.RemoteCandidates;
                pendingBranch.OutgoingChangesets = changedBranch.LocalCandidates;

                pendingBranches.Add(pendingBranch);
            }
        }

        /// <summary>
        /// bIncoming picks which changeset list of the PendingBranch is filled. New branches whose
        /// changesets were all filtered away are skipped.
        /// </summary>
        void AddNewBranchesInfo(
            IList<NewSyncBranchInfo> newBranches,
            List<PendingBranch> pendingBranches,
            bool bIncoming)
        {
            if (newBranches == null)
            {
                return;
            }

            foreach (NewSyncBranchInfo newBranch in newBranches)
            {
                if (newBranch.Changesets == null || newBranch.Changesets.Count == 0)
                {
                    continue;
                }

                PendingBranch pendingBranch = new PendingBranch();
                pendingBranch.Branch = newBranch.Branch;
                if (bIncoming)
                {
                    pendingBranch.IncommingChangesets = newBranch.Changesets;
                }
                else
                {
                    pendingBranch.OutgoingChangesets = newBranch.Changesets;
                }

                pendingBranches.Add(pendingBranch);
            }
        }

        /// <summary>
        /// Returns null rather than an empty map for empty input, which is why the caller checks
        /// both null and a count of zero. A duplicate branch GUID makes Add throw.
        /// </summary>
        Dictionary<Guid, SyncBranchInfo> BuildBrInfoByGuidCache(IList<SyncBranchInfo> branches)
        {
            if (branches == null || branches.Count == 0)
            {
                return null;
            }

            Dictionary<Guid, SyncBranchInfo> result =
                new Dictionary<Guid, SyncBranchInfo>();

            foreach (SyncBranchInfo branch in branches)
            {
                result.Add(branch.GUID, branch);
            }

            return result;
        }

        /// <summary>
        /// Gathers the changesets of all new branches into one list and makes a single
        /// GetExistingCsets call on the other provider. It then removes the changesets found there
        /// in place, so the response lists must accept RemoveAt. It returns early when there is
        /// nothing to check or nothing already exists.
        /// </summary>
        static void FilterNewBranchesChangesets(
            IList<NewSyncBranchInfo> newBranches,
            IReplicationSyncProvider provider)
        {
            if (newBranches == null || newBranches.Count == 0)
            {
                return;
            }

            List<Guid> newChangesets = new List<Guid>();

            foreach (NewSyncBranchInfo newBranch in newBranches)
            {
                if (newBranch.Changesets == null || newBranch.Changesets.Count == 0)
                {
                    continue;
                }

                newChangesets.AddRange(newBranch.Changesets);
            }

            if (newChangesets.Count == 0)
            {
                return;
            }

            HashSet<Guid> alreadyExistingCsets = new HashSet<Guid>(
                provider.GetExistingCsets(newChangesets));

            if (alreadyExistingCsets.Count == 0)
            {
                return;
            }

            foreach (NewSyncBranchInfo newBranch in newBranches)
            {
                if (newBranch.Changesets == null)
                {
                    continue;
                }

                // The loop runs backwards so RemoveAt never shifts entries that are still to be
                // visited. For [c1, c2, c3] where c2 exists: i=2 keeps c3, i=1 removes c2, i=0
                // keeps c1, leaving [c1, c3].
                for (int i = newBranch.Changesets.Count - 1; i >= 0; i--)
                {
                    if (alreadyExistingCsets.Contains(newBranch.Changesets[i]))
                    {
                        newBranch.Changesets.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the GUID, name and server of the repository.
        /// </summary>
        static ReplicationSourceInfo GetReplicationSource(RepositoryInfo repInfo)
        {
            ReplicationSourceInfo result = new ReplicationSourceInfo();
            result.GUID = repInfo.GUID;
            result.RepositoryName = repInfo.Name;
            result.Server = repInfo.Server;
            return result;
        }

        /// <summary>
        /// A per-request working record for a branch whose heads differ. The flags are cleared only
        /// by the direction phase. A candidate list stays null when its flag is false or no
        /// candidates were found.
        /// </summary>
        class ChangedBranch
        {
            internal Guid Branch;
            internal Guid RemoteHead;
            internal Guid LocalHead;
            internal bool bIsLocallyChanged = true;
            internal bool bIsRemotellyChanged = true;

            internal IList<Guid> LocalCandidates;
            internal IList<Guid> RemoteCandidates;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        readonly IReplicationSyncProvider mLocalProvider;
        readonly IReplicationSyncProvider mRemoteProvider;

        /// <summary>
        /// Filled by ProcessHeadsChanges and null until it first runs. The later phases and the
        /// info requests read them.
        /// </summary>
        IList<Guid> mNewLocalBranches;
        IList<Guid> mNewRemoteBranches;
        List<ChangedBranch> mChangedBranches;
    }
}
