/*
 * Imports Git commits into Plastic changesets one at a time and skips any commit whose revision
 * already has a changeset mapping in the sync storage. For each commit it loads the Git tree and
 * prunes the configured ignored paths. It then resolves the parent and merge-source changesets
 * from stored mappings. It checks in an empty change when the Git tree is a reference or the
 * computed change tree is null; otherwise it uploads the changed data, computes revision merges
 * and checks in the change tree. After each checkin it saves the revision and changeset mappings
 * and caches the resulting server tree through the shared tree loader. Branch heads reached during
 * the run are kept in memory and are written as branch mappings only when the pull throws.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Foreign;
using Codice.LogWrapper;
using Codice.Utils;

using CmNode = Codice.CM.Common.Tree.TreeNode;
using CmChangedNode = Codice.CM.Common.Tree.ChangedNode;
using ForeignTree = Codice.Foreign.TreeForeignNode;
using Codice.Foreign.Git.Lfs;
using System.IO;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitChangesetPuller
    {
        /// <summary>
        /// Stores the collaborators and builds the revision tree retriever and the tree loader from
        /// the supplied operations. The single TreeLoader is then shared by tree calculation,
        /// revision merge calculation and result caching for every commit pulled by this instance.
        /// </summary>
        public GitChangesetPuller(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IGitPuller puller,
            GitXlinkTranslator xlinkTranslator,
            GitRevisionStorage revisionStorage,
            SyncStorage storage,
            GitBranchResolver branchResolver,
            PlasticRevisionTreeRetriever.IPlasticOperations treeRetrieverOperations,
            GitDataUploader.IPlasticOperations dataPullerOperations,
            TreeLoader.IPlasticOperations treeLoaderOperations,
            IPlasticOperations plasticOperations,
            DiffOptions diffOptions,
            StatusContainer status,
            SyncCommit.PlasticOwnerType ownerType,
            string[] pathsToIgnore)
        {
            mRepInfo = repInfo;
            mHashAlgorithmType = hashAlgorithmType;
            mPuller = puller;
            mXlinkTranslator = xlinkTranslator;
            mRevisionStorage = revisionStorage;
            mSyncStorage = storage;
            mBranchResolver = branchResolver;
            mDataPullerOperations = dataPullerOperations;
            mDiffOptions = diffOptions;
            mStatusContainer = status;
            mPathsToIgnore = pathsToIgnore;

            mRevisionTreeRetriever = new PlasticRevisionTreeRetriever(
                treeRetrieverOperations);

            mPlasticOperations = plasticOperations;
            mTreeLoader = new TreeLoader(treeLoaderOperations);
            mOwnerType = ownerType;
        }

        /// <summary>
        /// The list must put each parent before its children: GetTreeNode throws when a commit's
        /// parent has no changeset mapping, unless the commit has no parent at all.
        /// </summary>
        public void PullCommits(
            List<GitCommit> foreignCsetsToPull,
            ICommitTreeMapper treeMapper)
        {
            // Counts commits skipped because they were already imported, so the phase can report
            // them when it completes.
            int discarded = 0;

            try
            {
                SyncPhase phase = new SyncPhase(
                    PhaseIdentifier.Importing,
                    foreignCsetsToPull.Count);

                mStatusContainer.Push(phase);

                for (int i = 0; i < foreignCsetsToPull.Count; i++)
                {
                    // Status is 1-based, so the third commit of ten reports 3, while the log line
                    // below prints the zero-based index 2.
                    phase.SetCurrentStatus(i + 1);
                    GitCommit foreignCset = foreignCsetsToPull[i];

                    if (IsAlreadyImported(foreignCset))
                    {
                        discarded++;
                        continue;
                    }

                    mLog.InfoFormat("Going to pull commit '{0}' ({1}/{2})",
                        foreignCset.Revision, i, foreignCsetsToPull.Count);

                    int startTime = Environment.TickCount;

                    PullCommit(
                        foreignCset,
                        treeMapper);

                    SyncTimer.Get().UpdateTimer(
                        SyncTimer.SyncTimerTypes.PullCommits, startTime);
                    LogPullCommitTimers.Log(foreignCset.Revision);

                    // Runs only for commits that were actually pulled, because already-imported
                    // commits reach the continue above first.
                    PostPullOperations(foreignCset, i);
                }

                phase.SetAsCompletedWithDiscarded(discarded);
            }
            catch
            {
                // On any failure, the branch heads recorded by MapChangeset for commits pulled so
                // far are persisted, and then the original exception is rethrown unchanged.
                SaveCurrentBranchMappings();

                throw;
            }
            finally
            {
                // Timers are printed whether the loop completes or throws.
                SyncTimer.Get().Print();
            }
        }

        /// <summary>
        /// Pulls one commit through a downloader and a Git data puller that are created per call
        /// and released in the finally block. There are three outcomes: an empty checkin for a
        /// reference tree, an empty checkin when no changes are computed, or a full checkin
        /// followed by caching the resulting tree. When the calculated server tree is null it
        /// returns without checking in or mapping anything, so the commit stays unmapped.
        /// </summary>
        void PullCommit(
            GitCommit c,
            ICommitTreeMapper treeMapper)
        {
            IPlasticCachedDownloader plasticCachedDownloader =
                new PlasticCachedDownloader(
                    mRepInfo.Server,
                    mRepInfo.Id);

            IGitCachedDataPuller gitCachedDataPuller =
                new GitCachedDataPuller(mPuller);

            try
            {
                // Yields 0 when the commit has no parent or the parent has no mapping.
                long parent = GetParent(c);
                ForeignTree gitTree = GetForeignTree(c.Revision);

                CutIgnoredPathsFromTree(gitTree, mPathsToIgnore);

                long[] mergeSources = GetMergeSources(c);

                // Commits without changes will have the same tree as their 'parent'.
                // We can avoid tree comparison if we detect same tree and just create a
                // commit with empty changed (to record the merge link if there is one).
                if (gitTree != null && gitTree.IsReference)
                {
                    // A reference Git tree reuses an already imported tree, so its root revision
                    // id is looked up in revision storage. GetRootRevisionId throws if that tree
                    // was never mapped.
                    CheckInResult ciResultNoChanges = CheckingCommitWithoutChanges(
                        c,
                        parent,
                        GetRootRevisionId(gitTree.Revision),
                        mergeSources);

                    // No reused-revision map and no reference retriever are passed here, because
                    // no new tree was calculated for this commit.
                    MapCheckinResult(c, ciResultNoChanges, gitTree, treeMapper, null, null);
                    return;
                }

                // Loads the parent's tree by Git revision. For a root commit this is the tree of
                // changeset 0.
                CmNode parentTree = GetTreeNode(c.Parent);

                string lfsConfigUrl;
                // The puller is updated only when the root .lfsconfig changed since the previous
                // commit. The URL may be null when the file was removed.
                if (TryGetGitLfsConfigUrlIfChanged(gitTree,
                        plasticCachedDownloader,
                        gitCachedDataPuller,
                        out lfsConfigUrl))
                {
                    mPuller.UpdateGitLfsConfigUrl(lfsConfigUrl);
                }

                IRevisionTranslator revisionTranslator =
                    new RevisionTranslator(mRevisionStorage);

                GitReferencesTreeRetriever gitReferencesTreeRetriever =
                    new GitReferencesTreeRetriever(
                        revisionTranslator,
                        mRevisionTreeRetriever,
                        mXlinkTranslator);

                GitTreePuller.Result pullTreesResult = CalculatePlasticTrees(
                    parentTree,
                    gitTree,
                    mergeSources,
                    plasticCachedDownloader,
                    revisionTranslator,
                    gitReferencesTreeRetriever,
                    gitCachedDataPuller);

                // Without a server tree nothing is checked in, mapped or cached for this commit.
                if (pullTreesResult.PlasticTrees.ServerTree == null)
                    return;

                // A null change tree means no differences from the parent. The empty checkin is
                // rooted at the calculated server tree's root revision instead of a stored
                // mapping.
                if (pullTreesResult.PlasticTrees.ChgTree == null)
                {
                    CheckInResult ciResultNoChanges = CheckingCommitWithoutChanges(
                        c,
                        parent,
                        pullTreesResult.PlasticTrees.ServerTree.RevInfo.Id,
                        mergeSources);

                    MapCheckinResult(c, ciResultNoChanges, gitTree, treeMapper, null, gitReferencesTreeRetriever);
                    return;
                }

                CheckInResult ciResult = CheckinCommitWithChanges(
                    c,
                    parent,
                    parentTree,
                    mergeSources,
                    pullTreesResult.PlasticTrees);

                // Maps tree revisions before the server tree is cached, using the checkin result
                // tree together with the revisions that were reused as added.
                MapCheckinResult(
                    c,
                    ciResult,
                    gitTree,
                    treeMapper,
                    pullTreesResult.ReusedToAddedRevisions,
                    gitReferencesTreeRetriever);

                // Merges the checkin result into the generated server tree and stores it, so a
                // later child commit can load it as its parent tree.
                SaveResultTreeOnCache(
                    pullTreesResult.PlasticTrees.ServerTree,
                    ciResult.Tree,
                    mTreeLoader);
            }
            finally
            {
                plasticCachedDownloader.Clear();
                (gitCachedDataPuller as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Each ignored path is split on '/', with empty segments dropped and segments trimmed. For
        /// example, " docs / build " becomes ["docs", "build"]: the walk goes from the root to docs
        /// and removes its child build. Only the last segment is removed, and the path is abandoned
        /// as soon as any segment is missing. A path made only of slashes has no segments and
        /// removes nothing.
        /// </summary>
        static void CutIgnoredPathsFromTree(
            ForeignTree gitTree, string[] ignoredPaths)
        {
            foreach (string ignoredPath in ignoredPaths)
            {
                string[] pathElements = ignoredPath.Split(
                    '/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                ForeignTree currentTree = gitTree;
                for (int i = 0; i < pathElements.Length; i++)
                {
                    ForeignTree child = currentTree.GetChildByName(pathElements[i]);

                    if (child == null)
                        break;

                    if (i == pathElements.Length - 1)
                    {
                        currentTree.RemoveChild(child);
                        break;
                    }

                    currentTree = child;
                }
            }
        }

        /// <summary>
        /// Delegates the diff between the Git tree and the Plastic parent tree, merge sources
        /// included, to GitTreePuller and times it under ApplyChanges.
        /// </summary>
        GitTreePuller.Result CalculatePlasticTrees(
            CmNode plasticParentTree,
            ForeignTree gitTree,
            IList<long> mergeSourceCsets,
            IPlasticCachedDownloader plasticCachedDownloader,
            IRevisionTranslator revisionTranslator,
            GitReferencesTreeRetriever gitReferencesTreeRetriever,
            IGitCachedDataPuller gitCachedPuller)
        {
            int startTime = Environment.TickCount;

            GitTreePuller.Result result = GitTreePuller.PullGitTree(
                gitTree,
                plasticParentTree,
                mergeSourceCsets,
                mDiffOptions,
                revisionTranslator,
                plasticCachedDownloader,
                gitCachedPuller,
                mXlinkTranslator,
                gitReferencesTreeRetriever,
                mTreeLoader);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.ApplyChanges, startTime);

            return result;
        }

        /// <summary>
        /// Checks in a changeset whose content is an existing root revision, so no data is
        /// uploaded. Merge links are still recorded, which keeps merge history for commits that
        /// have no changes.
        /// </summary>
        CheckInResult CheckingCommitWithoutChanges(
            GitCommit c,
            long parent,
            long rootRevId,
            IList<long> mergeSourceCsets)
        {
            int startTime = Environment.TickCount;
            CheckinSource ciSource = BuildCheckinSource(
                c.Comment,
                GetTimestamp(c),
                parent,
                BuildPendingMergeLinks(mergeSourceCsets));

            CheckInResult ciResult = mPlasticOperations.Checkin(
                ciSource,
                rootRevId,
                c.Revision.ToString(),
                GetBranchId(c, parent),
                GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, startTime);

            return ciResult;
        }

        /// <summary>
        /// The order matters: changed data is uploaded first. Then merge links are built and
        /// revision merges are computed from the change tree, the parent tree and those links. Only
        /// after that is the checkin source built from the same link array and the checkin
        /// performed.
        /// </summary>
        CheckInResult CheckinCommitWithChanges(
            GitCommit c,
            long parentCset,
            CmNode parentTree,
            IList<long> mergeSourceCsets,
            GitTreePuller.PlasticTrees plasticTrees)
        {
            int startTime = Environment.TickCount;

            GitDataUploader.UploadChangedData(
                mRepInfo,
                mHashAlgorithmType,
                plasticTrees.ChgTree,
                mDataPullerOperations);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.UploadData, startTime);

            startTime = Environment.TickCount;

            PendingMergeLink[] mergeLinks = BuildPendingMergeLinks(
                mergeSourceCsets);

            GitRevisionMergesCalculator.CalculateRevisionMerges(
                plasticTrees.ChgTree,
                parentTree,
                mergeLinks,
                mTreeLoader);

            CheckinSource ciSource = BuildCheckinSource(
                c.Comment,
                GetTimestamp(c),
                parentCset,
                mergeLinks);

            // Uses the change-tree overload of Checkin, unlike the root-revision overload used for
            // commits without changes.
            CheckInResult ciResult = mPlasticOperations.Checkin(
                ciSource,
                plasticTrees.ChgTree,
                c.Revision,
                GetBranchId(c, parentCset),
                GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, startTime);

            return ciResult;
        }

        /// <summary>
        /// Folds the checkin result tree into the generated server tree and saves it through the
        /// loader. Time is counted under UpdateTree.
        /// </summary>
        static void SaveResultTreeOnCache(
            CmNode generatedServerTree,
            CmNode ciResultTree,
            TreeLoader treeLoader)
        {
            int startTime = Environment.TickCount;

            GitPlasticResultTreeUpdater.UpdateTreeWithCiResult(
                generatedServerTree,
                ciResultTree);

            treeLoader.SaveTree(generatedServerTree);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.UpdateTree, startTime);
        }

        /// <summary>
        /// Tree revisions are mapped only when a Git tree was loaded, but the changeset mapping is
        /// saved in every case.
        /// </summary>
        void MapCheckinResult(
            GitCommit gitCommit,
            CheckInResult ciResult,
            ForeignTree gitTree,
            ICommitTreeMapper treeMapper,
            Dictionary<string, long> reusedToAddedRevisions,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            int startTime = Environment.TickCount;

            if (gitTree != null)
            {
                treeMapper.MapTrees(
                    gitCommit.Revision,
                    ciResult.Tree,
                    gitTree,
                    reusedToAddedRevisions,
                    gitReferencesTreeRetriever);
            }

            MapChangeset(gitCommit, ciResult);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapRevisions, startTime);
        }

        /// <summary>
        /// Revision storage returns -1 for an unmapped Git tree, which is treated as a fatal import
        /// error.
        /// </summary>
        long GetRootRevisionId(string foreignTree)
        {
            long rootRevisionId = mRevisionStorage.GetRevisionId(foreignTree);

            if (rootRevisionId == -1)
            {
                throw new Exception("Error importing reference commit: Referenced tree not found.");
            }

            return rootRevisionId;
        }

        /// <summary>
        /// After saving the changeset mapping, records this commit as the current head of its
        /// branch. The branch id is resolved with parent -1, and later commits on the same branch
        /// overwrite the entry, so the map holds the last commit pulled per branch.
        /// </summary>
        void MapChangeset(GitCommit c, CheckInResult ciResult)
        {
            int startTime = Environment.TickCount;

            mSyncStorage.SaveGitPulledChangesetMapping(
                ciResult.CreatedChangesetId,
                c);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapChangeset, startTime);

            long brId = mBranchResolver.GetBranchId(c.Revision, -1);
            mCurrentBranchMappings[brId] = c.Revision;
        }

        /// <summary>
        /// A -1 mapping is accepted only when rev equals NO_REVISION, which means the first commit
        /// of the repository; it then loads changeset 0. Any other unmapped revision throws a
        /// localized not-found error. If the loader returns no tree, the error is logged and null
        /// is returned.
        /// </summary>
        CmNode GetTreeNode(string rev)
        {
            int startTime = Environment.TickCount;

            // Find if it's the first commit of the repo
            long parent = mSyncStorage.GetChangesetMapping(rev);
            if (parent == -1L)
            {
                if (rev != ForeignRevision.NO_REVISION)
                {
                    throw new Exception(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncCommitNotFound), rev));
                }

                parent = 0L;
            }

            CmNode currentSet = mTreeLoader.LoadTree(parent);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.GetTrees, startTime);

            if (currentSet != null)
                return currentSet;

            mLog.ErrorFormat(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncTreeNotRetrieved),
                parent);

            return null;
        }

        /// <summary>
        /// Returns null after logging when the puller has no tree for the revision. Callers check
        /// for null before using the tree as a reference.
        /// </summary>
        ForeignTree GetForeignTree(string rev)
        {
            int startTime = Environment.TickCount;

            ForeignTree gitTree = mPuller.GetForeignTree(rev);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.GetForeignTrees, startTime);

            if (gitTree != null)
                return gitTree;

            mLog.ErrorFormat(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncForeignTreeNotRetrieved),
                rev);

            return null;
        }

        /// <summary>
        /// Falls back to changeset 0 both for parentless commits and for parents without a mapping.
        /// </summary>
        long GetParent(GitCommit c)
        {
            if (ForeignRevision.IsNullOrEmpty(c.Parent))
                return 0;

            long parentChangeset = mSyncStorage.GetChangesetMapping(c.Parent);

            // It will never be '-1L' since the parents are always sorted and
            // the parent commit should be already processed. But just in case
            // use it as the first commit
            if (parentChangeset != -1L)
                return parentChangeset;

            return 0L;
        }

        /// <summary>
        /// Merge parents without a changeset mapping are dropped silently. For example, merges [A,
        /// B] where only A maps to 12 gives [12]. A null Merges list gives an empty array.
        /// </summary>
        long[] GetMergeSources(GitCommit commit)
        {
            if (commit.Merges == null)
                return new long[] { };

            List<long> result = new List<long>();

            foreach (string merge in commit.Merges)
            {
                long changesetId = mSyncStorage.GetChangesetMapping(merge);

                if (changesetId != -1L)
                    result.Add(changesetId);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Only the commit at index 0 resets the repository date to its own timestamp. Clearing the
        /// commit afterwards releases its data once it has been pulled.
        /// </summary>
        void PostPullOperations(GitCommit c, int iteration)
        {
            if (iteration == 0)
                mPlasticOperations.ResetRepositoryDate(
                    GetTimestamp(c));

            c.Clear();
        }

        /// <summary>
        /// A commit counts as imported when its revision already has a changeset mapping. In that
        /// case a discard message is logged.
        /// </summary>
        bool IsAlreadyImported(GitCommit c)
        {
            if (mSyncStorage.GetChangesetMapping(c.Revision) == -1L)
                return false;

            mLog.InfoFormat(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncCommitDiscarded),
                c.Revision);

            return true;
        }

        long GetBranchId(GitCommit c, long parentCset)
        {
            return mBranchResolver.GetBranchId(c.Revision, parentCset);
        }

        /// <summary>
        /// The owner type picks the author or the committer name, and GetTimestamp applies the same
        /// choice, so owner and date come from the same person.
        /// </summary>
        string GetOwner(GitCommit c)
        {
            if (mOwnerType == SyncCommit.PlasticOwnerType.Author)
                return c.AuthorInfo.Name;

            return c.CommitterInfo.Name;
        }

        long GetTimestamp(GitCommit c)
        {
            GitCommit.UserInfo ownerInfo = mOwnerType == SyncCommit.PlasticOwnerType.Author ?
                c.AuthorInfo : c.CommitterInfo;

            return ownerInfo.Timestamp.UtcTicks;
        }

        /// <summary>
        /// A null input gives null rather than an empty array. Each source changeset becomes a
        /// Merge-type pending link with -1 as the first argument.
        /// </summary>
        PendingMergeLink[] BuildPendingMergeLinks(IList<long> mergeSourceCsets)
        {
            if (mergeSourceCsets == null)
                return null;

            List<PendingMergeLink> result = new List<PendingMergeLink>();

            foreach (long source in mergeSourceCsets)
            {
                MergeType type = MergeType.Merge;

                result.Add(new PendingMergeLink(-1, source, type));
            }

            return result.ToArray();
        }

        /// <summary>
        /// For every branch reached, stores the reference name of its last pulled commit together
        /// with that commit's changeset id.
        /// </summary>
        void SaveCurrentBranchMappings()
        {
            foreach (KeyValuePair<long, string> entry in mCurrentBranchMappings)
            {
                string referenceName = mBranchResolver.GetReferenceName(entry.Value);
                long csetId = mSyncStorage.GetChangesetMapping(entry.Value);

                mSyncStorage.SaveBranchMapping(entry.Key, referenceName, csetId);
            }
        }

        /// <summary>
        /// The ticks are cast straight to ulong for the checkin source. Time spent here is added to
        /// the CheckInChanges timer.
        /// </summary>
        CheckinSource BuildCheckinSource(
            string comment,
            long utcTicks,
            long parentCset,
            PendingMergeLink[] mergelinks)
        {
            int startTime = Environment.TickCount;

            CheckinSource result = new CheckinSource();
            result.pendingMergeLinks = new Codice.CM.Common.Serialization.SerializedPendingMergeLinks(mergelinks);
            result.utcTimeTicks = (ulong)(utcTicks);
            result.comment = ImportComment.GetComment(comment);
            result.parentCset = parentCset;

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges, startTime);

            return result;
        }

        /// <summary>
        /// Returns true when the LFS URL must be updated. Only a .lfsconfig at the tree root is
        /// considered, and mLastLfsConfigFileRevision carries its last seen revision across
        /// commits. A removed file returns true with a null URL only if one was seen before. An
        /// unchanged revision returns false. A non-reference file is read through the Git puller. A
        /// reference file is resolved to an imported revision and downloaded from Plastic.
        /// </summary>
        bool TryGetGitLfsConfigUrlIfChanged(
            ForeignTree gitTree,
            IPlasticCachedDownloader plasticCachedDownloader,
            IGitCachedDataPuller gitCachedPuller,
            out string lfsConfigUrl)
        {
            lfsConfigUrl = null;

            if (gitTree == null)
                return false;

            ForeignTree lfsConfigFile = gitTree.GetChildByName(".lfsconfig");

            if (lfsConfigFile == null || !lfsConfigFile.IsFile)
            {
                if (mLastLfsConfigFileRevision == null)
                    return false;

                mLastLfsConfigFileRevision = null;
                return true;
            }

            if (mLastLfsConfigFileRevision == lfsConfigFile.Revision)
                return false;

            // The revision is recorded before the URL is read, so if a later step returns false,
            // the same revision is not tried again on the next commit.
            mLastLfsConfigFileRevision = lfsConfigFile.Revision;

            if (!lfsConfigFile.IsReference)
            {
                string lfsConfigPath = gitCachedPuller.GetFile(lfsConfigFile.Revision).Path;
                lfsConfigUrl = ParseLfsConfig.ParseLfsUrl(lfsConfigPath);

                return true;
            }

            long lfsConfigRevisionId = mRevisionStorage.GetRevisionId(lfsConfigFile.Revision);

            if (lfsConfigRevisionId == -1)
                return false;

            CmNode lfsConfigTreeNode = mRevisionTreeRetriever.GetTreeNode(lfsConfigRevisionId);

            if (lfsConfigTreeNode == null)
                return false;

            string lfsConfigDiskPath = plasticCachedDownloader.GetDataDiskPath(lfsConfigTreeNode.RevInfo);

            if (lfsConfigDiskPath == null)
                return false;

            plasticCachedDownloader.DownloadAll();

            lfsConfigUrl = ParseLfsConfig.ParseLfsUrl(
                lfsConfigDiskPath);

            return true;
        }

        /// <summary>
        /// Adapts GitRevisionStorage to IRevisionTranslator by forwarding both lookups unchanged.
        /// </summary>
        class RevisionTranslator : IRevisionTranslator
        {
            GitRevisionStorage mRevisionStorage;

            internal RevisionTranslator(GitRevisionStorage revisionStorage)
            {
                mRevisionStorage = revisionStorage;
            }

            string IRevisionTranslator.GetForeignRevision(long revId)
            {
                return mRevisionStorage.GetForeignRevision(revId);
            }

            long IRevisionTranslator.GetRevisionId(string sha)
            {
                return mRevisionStorage.GetRevisionId(sha);
            }
         }

        /// <summary>
        /// Maps each branch id to the Git revision of the last commit pulled on it. It is read only
        /// by SaveCurrentBranchMappings.
        /// </summary>
        Dictionary<long, string> mCurrentBranchMappings =
            new Dictionary<long, string>();

        /// <summary>
        /// Revision of the root .lfsconfig seen in the last processed commit; null while none has
        /// been seen or after it was removed.
        /// </summary>
        string mLastLfsConfigFileRevision;

        GitBranchResolver mBranchResolver;

        static readonly ILog mLog = LogManager.GetLogger("Git");

        readonly IGitPuller mPuller;
        readonly PlasticRevisionTreeRetriever mRevisionTreeRetriever;
        readonly StatusContainer mStatusContainer;
        readonly RepositoryInfo mRepInfo;
        readonly HashAlgorithmType mHashAlgorithmType;
        readonly IPlasticOperations mPlasticOperations;
        readonly TreeLoader mTreeLoader;
        readonly SyncCommit.PlasticOwnerType mOwnerType;

        readonly GitDataUploader.IPlasticOperations mDataPullerOperations;
        readonly GitXlinkTranslator mXlinkTranslator;
        readonly GitRevisionStorage mRevisionStorage;
        readonly SyncStorage mSyncStorage;
        readonly DiffOptions mDiffOptions;

        readonly string[] mPathsToIgnore;

        /// <summary>
        /// Called once per checked-in commit that has a Git tree. The reused-revisions map and the
        /// retriever are null on the empty-checkin paths.
        /// </summary>
        public interface ICommitTreeMapper
        {
            void MapTrees(
                string commit,
                CmNode tree,
                ForeignTree foreignTree,
                Dictionary<string, long> reusedToAddedRevs,
                GitReferencesTreeRetriever gitReferencesTreeRetriever);
        }

        /// <summary>
        /// Offers two Checkin forms: one takes a change tree and the other takes an existing root
        /// revision id for commits without changes.
        /// </summary>
        public interface IPlasticOperations
        {
            CheckInResult Checkin(
                CheckinSource ciSource,
                CmChangedNode changedNode,
                string commitId,
                long brId,
                string owner);

            CheckInResult Checkin(
                CheckinSource ciSource,
                long rootRevId,
                string commitId,
                long brId,
                string owner);

            void ResetRepositoryDate(long utcTicks);
        }
    }
}
