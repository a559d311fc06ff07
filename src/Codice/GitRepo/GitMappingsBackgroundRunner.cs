/*
 * Periodically computes Git mappings for new Plastic changesets, branches and markers in every
 * exported repository, on a background thread. Start copies the collaborators into static fields
 * and launches Run. Run polls every 500 ms and calls CalculateMappings each time the configured
 * interval has passed. For each exported repository, visited in descending id order,
 * CalculateRepositoryMappings holds the repository's storage lock, opens its sync storage, finds
 * what lacks a mapping, and then maps branches, changesets and markers in that order. Stop cancels
 * a shared token that is checked between repositories and inside the changeset export, and an
 * error in one repository is logged before the next one is tried.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Merge;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;

using Codice.Foreign;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Server;

namespace Codice.GitRepo
{
    public static class GitMappingsBackgroundRunner
    {
        /// <summary>
        /// mappingInterval is in milliseconds because Run compares it with Environment.TickCount
        /// differences. mappingCsetsLimitBeforeDumping is passed to every SyncStorage built. All
        /// values go into static fields before the thread that reads them starts.
        /// </summary>
        public static void Start(
            int mappingInterval,
            int mappingCsetsLimitBeforeDumping,
            List<string> branchesToForceMap, 
            IGitRepoRepositories repositories,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            RepositoryTranslator.IPlasticOperationsBuilder repositoryTranslatorPlasticOperations,
            GitMappingsCalculator.IGetPartialChangesetTree getPartialChangesetTree)
        {
            mMappingInterval = mappingInterval;
            mMappingCsetsLimitBeforeDumping = mappingCsetsLimitBeforeDumping;
            mRepositories = repositories;
            mFindQuery = findQuery;
            mCalculateChangesetWalk = calculateChangesetWalk;

            mRepositoryTranslatorOperationsBuilder = repositoryTranslatorPlasticOperations;
            mGetPartialChangesetTree = getPartialChangesetTree;

            // An empty list leaves mForcedBranchNames null, and GetForcedBranchIds then returns
            // null instead of an empty list.
            SetBranchesToForceMapping(branchesToForceMap);

            mThread = new Thread(Run);
            mThread.Name = "GitMappingsCalculator";
            // A background thread does not keep the process alive when the process shuts down.
            mThread.IsBackground = true;
            mThread.Start();
        }

        public static void Stop()
        {
            if (mThread == null)
                return;

            // Cancellation is cooperative because Run and the export only check the token between
            // steps. Stop therefore blocks, polling every 500 ms, until the current step finishes
            // and the thread ends.
            mCancelToken.CancelOperation();
            while (mThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            mThread = null;
        }

        static void SetBranchesToForceMapping(List<string> branches)
        {
            if (branches.Count == 0)
                return;

            // Used as a set of names whose values are ignored. Duplicates collapse into one entry,
            // and lookups use the default case-sensitive string comparison.
            mForcedBranchNames = new Dictionary<string, object>();
            foreach (string branch in branches)
                mForcedBranchNames[branch] = null;
        }

        static void Run()
        {
            try
            {
                Codice.LogWrapper.LogManager.SetThreadContextProperty(
                    "ThreadId",
                    "GitMappings-" + Thread.CurrentThread.ManagedThreadId);

                // The first pass runs only after a full interval from thread start. For example,
                // with an interval of 60000 it runs about 60 s later.
                int lastMappingTime = Environment.TickCount;
                while (true)
                {
                    if (mCancelToken.IsCanceled())
                        return;

                    // The short sleep lets a cancellation be noticed within about half a second
                    // while waiting for the interval.
                    Thread.Sleep(500);

                    // Under default unchecked arithmetic the difference of two TickCount readings
                    // stays correct when TickCount wraps around.
                    if (Environment.TickCount - lastMappingTime >= mMappingInterval)
                    {
                        int calculateMappingsTime = Environment.TickCount;
                        // Each pass is recorded in CallLog as "calculate-git-mappings". The
                        // finally block unregisters it and records the elapsed time even when
                        // CalculateMappings throws.
                        PlasticMethodCall methodCall = CallLog.StartGitServerMethod("calculate-git-mappings", false);
                        try
                        {
                            CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                            CalculateMappings(mRepositories, mFindQuery, mCalculateChangesetWalk,
                                mRepositoryTranslatorOperationsBuilder, mGetPartialChangesetTree);
                        }
                        finally
                        {
                            CallLog.UnregisterMethodCallFromCurrentThread();
                            CallLog.EndMethod(methodCall, 0, 0, 0, 0, 0, Environment.TickCount - calculateMappingsTime, 0);
                        }
                        // The interval is measured from the end of a pass, so a long pass pushes
                        // the next one later instead of starting it right away.
                        lastMappingTime = Environment.TickCount;
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception that gets this far ends the thread. Errors for a single repository
                // are already caught in CalculateMappings.
                mLog.ErrorFormat("Error in mappings gitserver thread: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void CalculateMappings(
            IGitRepoRepositories repositories,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            RepositoryTranslator.IPlasticOperationsBuilder plasticOperationsBuilder,
            GitMappingsCalculator.IGetPartialChangesetTree getPartialChangesetTree)
        {
            RepositoryInfo[] repositoryList = GetRepositoriesSortedById(repositories);
            if (repositoryList == null || repositoryList.Length == 0)
                return;

            // Read once per pass, so a change to the exported repositories takes effect on the
            // next pass.
            Config.GitServerConfData conf = Config.GitServerConf.GetConfiguration();

            foreach (RepositoryInfo repInfo in repositoryList)
            {
                if (mCancelToken.IsCanceled())
                    return;

                // Repositories that are not exported are skipped completely, and no mappings are
                // computed for them.
                if (!conf.IsExported(repInfo.Name))
                    continue;
                try
                {
                    CalculateRepositoryMappings(
                        repInfo, findQuery,
                        calculateChangesetWalk,
                        plasticOperationsBuilder,
                        getPartialChangesetTree);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "The calculation of the git shas for the repository '{0}' cannot continue. Error: {1}",
                        repInfo.Name, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }
        }

        static void CalculateRepositoryMappings(
            RepositoryInfo repInfo,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            RepositoryTranslator.IPlasticOperationsBuilder plasticOperationsBuilder,
            GitMappingsCalculator.IGetPartialChangesetTree getPartialChangesetTree)
        {
            // Keyed by the "git" storage type and the repository GUID, the same key as the
            // SyncStorage built below. The outer finally releases the lock even if building the
            // storage fails.
            StorageLock storageLock = StorageLock.Get(
                STORAGE_TYPE, null, repInfo.GUID);

            storageLock.Lock(string.Format(
                "The server is calculating the Git mappings for the new Plastic changes in the repository '{0}'. Please, try again later.",
                repInfo.Name));
            try
            {
                // The storage is closed in the inner finally before the lock is released in the
                // outer one.
                SyncStorage storage = SyncStorage.BuildSyncStorage(
                    STORAGE_TYPE,
                    null,
                    repInfo.GUID,
                    mMappingCsetsLimitBeforeDumping);
                try
                {
                    NotMapped notMapped = FindNotMappedObjects(repInfo, storage, findQuery, calculateChangesetWalk);
                    // When nothing is missing, the method returns without writing to storage. Both
                    // finally blocks still close the storage and release the lock.
                    if (!AreMissingMappings(notMapped))
                        return;

                    // Markers are mapped last because CalculateMarkersMappings maps only markers
                    // whose changeset already has a mapping, and that includes changesets mapped
                    // just before.
                    CalculateBranchesMappings(notMapped.Branches, storage);
                    GitRevisionStorage revisionStorage = GitRevisionStorage.Build(storage.GetStorageFolder());

                    CalculateChangesetsMapping(
                        repInfo,
                        notMapped.ChangesetWalk,
                        revisionStorage,
                        storage,
                        plasticOperationsBuilder,
                        getPartialChangesetTree);

                    CalculateMarkersMappings(notMapped.Markers, storage);
                }
                finally
                {
                    storage.Close();
                }
            }
            finally
            {
                storageLock.Release();
            }
        }

        static NotMapped FindNotMappedObjects(
            RepositoryInfo repInfo,
            SyncStorage storage,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk)
        {
            // This one branch list is used both to find unmapped branches and to collect the heads
            // for the changeset walk.
            List<BranchInfo> branches = BranchesRetriever.GetBranches(repInfo.Id, findQuery);
            NotMapped notMapped = new NotMapped();
            notMapped.Branches = FindNotMappedBranches(branches, storage);

            List<MarkerInfo> markers = MarkersRetriever.GetMarkers(repInfo.Id, findQuery);
            notMapped.Markers = FindNotMappedMarkers(markers, storage);

            notMapped.ChangesetWalk = FindNotMappedChangesets(
                repInfo, branches, storage, calculateChangesetWalk);
            return notMapped;
        }

        static IList<BranchInfo> FindNotMappedBranches(
            IList<BranchInfo> branches,
            SyncStorage storage)
        {
            IList<BranchInfo> notMappedBranches = new List<BranchInfo>();

            foreach (BranchInfo branch in branches)
            {
                // A branch whose changeset id is 0 never gets a branch mapping here and never adds
                // a head.
                if (storage.GetBranchMapping(branch.Id) == null &&
                    branch.Changeset != 0)
                    notMappedBranches.Add(branch);
            }

            return notMappedBranches;
        }

        static List<MarkerInfo> FindNotMappedMarkers(
            List<MarkerInfo> markers,
            SyncStorage storage)
        {
            List<MarkerInfo> result = new List<MarkerInfo>();
            foreach (MarkerInfo marker in markers)
            {
                if (storage.GetTagMapping(marker.Id) == null)
                    result.Add(marker);
            }
            return result;
        }

        /// <summary>
        /// Returns true if any branch, marker or walked changeset lacks a mapping. A null walk,
        /// which FindNotMappedChangesets returns when there is nothing to map, counts as nothing
        /// missing.
        /// </summary>
        static bool AreMissingMappings(NotMapped notMappedObjtects)
        {
            if (notMappedObjtects == null)
                return false;

            if (notMappedObjtects.Markers != null && notMappedObjtects.Markers.Count > 0)
                return true;

            if (notMappedObjtects.Branches != null && notMappedObjtects.Branches.Count > 0)
                return true;

            return notMappedObjtects.ChangesetWalk != null
                && notMappedObjtects.ChangesetWalk.Changesets != null
                && notMappedObjtects.ChangesetWalk.Changesets.Count > 0;
        }

        static ChangesetWalkResult FindNotMappedChangesets(
            RepositoryInfo repInfo,
            List<BranchInfo> branches,
            SyncStorage storage,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk)
        {
            List<long> heads = CaculateHeadsWithoutMappings(branches, storage);

            // If every branch head already has a mapping, no walk runs at all.
            if (heads.Count == 0)
            {
                mLog.InfoFormat("There are not new changesets to map for repository '{0}'",
                    repInfo.Name);
                return null;
            }

            mLog.InfoFormat("Mappings for the repository '{0}' are going to be calculated.",
                repInfo.Name);

            List<long> mappedCsetsIds = storage.GetAllChangesetIdsMapped();
            ChangesetWalkOptions options = new ChangesetWalkOptions();
            // The ids that are already mapped go to the walk both here and as a direct argument.
            options.AlreadyMappedCsetIds = mappedCsetsIds;
            options.SkipUnlinkedCsets = true;
            // Null when no forced branch names were configured, otherwise the ids of matching
            // branches, possibly an empty list.
            options.ForcedBranchIds = GetForcedBranchIds(branches);

            ChangesetWalkResult result = calculateChangesetWalk.Calculate(
                repInfo.Id, mappedCsetsIds, heads, options);

            // The walk can skip every candidate, for example unlinked changesets because of
            // SkipUnlinkedCsets. Returning null lets AreMissingMappings treat this as nothing to
            // do.
            if (result.Changesets.Count == 0)
            {
                mLog.InfoFormat("All the changesets to map were ignored for repository '{0}'",
                    repInfo.Name);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Branches sharing a head are counted once. For example, two branches at cs 42 with no
        /// mapping give [42]. Contains makes this linear per branch.
        /// </summary>
        static List<long> CaculateHeadsWithoutMappings(IList<BranchInfo> branches, SyncStorage readonlyStorage)
        {
            List<long> headsWithoutMappings = new List<long>();
            foreach (BranchInfo branch in branches)
            {
                if (branch.Changeset != 0)
                {
                    string commitSha = readonlyStorage.GetChangesetMapping(branch.Changeset);
                    // A null or empty SHA from storage means the head has no mapping yet.
                    if (ForeignRevision.IsNullOrEmpty(commitSha) && 
                        !headsWithoutMappings.Contains(branch.Changeset))
                    {
                        headsWithoutMappings.Add(branch.Changeset);
                    }
                }
            }
            return headsWithoutMappings;
        }

        static void CalculateChangesetsMapping(
            RepositoryInfo repInfo,
            ChangesetWalkResult changesetWalk,
            GitRevisionStorage revisionStorage,
            SyncStorage storage,
            RepositoryTranslator.IPlasticOperationsBuilder plasticOperationsBuilder,
            GitMappingsCalculator.IGetPartialChangesetTree getPartialChangesetTree)
        {
            if (changesetWalk == null)
                return;

            // A new xlink translator is built for each repository on every pass. The shared token
            // lets Stop interrupt the export between changesets.
            GitMappingsCalculator.ExportMappings(
                repInfo,
                changesetWalk.Changesets,
                changesetWalk.Merges,
                GitServerXlinkTranslator.Build(repInfo, plasticOperationsBuilder),
                getPartialChangesetTree,
                revisionStorage,
                storage,
                mCancelToken);
        }

        static void CalculateBranchesMappings(IList<BranchInfo> missingBranches, SyncStorage storage)
        {
            if (missingBranches == null)
                return;

            foreach (BranchInfo branch in missingBranches)
            {
                // Each branch is stored under the reference name made by ReferenceNamesConverter,
                // with 0 as the last argument.
                if (storage.GetBranchMapping(branch.Id) == null)
                    storage.SaveBranchMapping(branch.Id,
                        ReferenceNamesConverter.GetBranchReferenceName(branch), 0);
            }
        }

        static void CalculateMarkersMappings(IList<MarkerInfo> missingMarkers, SyncStorage storage)
        {
            if (missingMarkers == null)
                return;

            foreach (MarkerInfo marker in missingMarkers)
            {
                if (storage.GetTagMapping(marker.Id) != null)
                    continue;

                // A marker whose changeset still has no mapping, because it was skipped or the
                // export was cancelled, is left out now and found again on the next pass.
                if (!storage.HasChangesetMapping(marker.Changeset))
                    continue;

                storage.SaveTagMapping(marker.Id,
                    ReferenceNamesConverter.FromMarkerName(marker.Name), marker.Changeset);
            }
        }

        static RepositoryInfo[] GetRepositoriesSortedById(IGitRepoRepositories repositories)
        {
            try
            {
                RepositoryInfo[] repositoryList = repositories.GetRepositoryList();
                if (repositoryList == null || repositoryList.Length == 0)
                    return repositoryList;

                List<RepositoryInfo> repInfoList = new List<RepositoryInfo>(repositoryList);

                // Ascending by Id.Id, with DeprecatedModuleId breaking ties, then reversed. For
                // example, ids 3, 7 and 5 end up as 7, 5, 3.
                repInfoList.Sort(new RepositoyIdComparer());
                repInfoList.Reverse();
                return repInfoList.ToArray();
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The repository list couldn't be retrieved. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // Null makes CalculateMappings skip the whole pass. The next attempt happens after
                // the next interval.
                return null;
            }
        }

        static List<long> GetForcedBranchIds(IList<BranchInfo> branches)
        {
            // Null, not an empty list, is what the walk options receive when no forced names were
            // given.
            if (mForcedBranchNames == null)
                return null;

            List<long> result = new List<long>();
            foreach (BranchInfo branch in branches)
            {
                if (mForcedBranchNames.ContainsKey(branch.Name))
                    result.Add(branch.Id);
            }

            return result;
        }

        class RepositoyIdComparer : IComparer<RepositoryInfo>
        {
            public int Compare(RepositoryInfo x, RepositoryInfo y)
            {
                if (x.Id.Id == y.Id.Id)
                    return x.Id.DeprecatedModuleId.CompareTo(y.Id.DeprecatedModuleId);

                return x.Id.Id.CompareTo(y.Id.Id);
            }
        }

        /// <summary>
        /// Holds the results of FindNotMappedObjects for a single repository during a single pass.
        /// </summary>
        class NotMapped
        {
            internal IList<BranchInfo> Branches;
            internal IList<MarkerInfo> Markers;
            internal ChangesetWalkResult ChangesetWalk;
        }

        /// <summary>
        /// One token is shared by all passes and the export. CancelOperation only ever increments
        /// it.
        /// </summary>
        static GitMappingsCalculator.CancelToken mCancelToken = 
            new GitMappingsCalculator.CancelToken();

        static Thread mThread;
        static int mMappingCsetsLimitBeforeDumping;
        static int mMappingInterval;

        static IGitRepoRepositories mRepositories;
        static IGitRepoFindQuery mFindQuery;
        static IGitRepoCalculateChangesetWalk mCalculateChangesetWalk;

        static RepositoryTranslator.IPlasticOperationsBuilder mRepositoryTranslatorOperationsBuilder;
        static GitMappingsCalculator.IGetPartialChangesetTree mGetPartialChangesetTree;

        static Dictionary<string, object> mForcedBranchNames;

        static ILog mLog = LogManager.GetLogger("Git");
        static readonly ILog mStorageLog = LogManager.GetLogger("storage");
        /// <summary>
        /// Shared by StorageLock and SyncStorage so that both refer to the same repository storage.
        /// </summary>
        const string STORAGE_TYPE = "git";
    }
}
