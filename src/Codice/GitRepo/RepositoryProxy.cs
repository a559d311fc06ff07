/*
 * Serves one git client request against a single repository by translating between git objects and
 * the server's changesets through a sync storage keyed by the repository GUID. ListReferences
 * advertises branch heads, HEAD and tags whose changesets already have git SHAs, and records in
 * mReferencesWithHeadNotMapped the branches whose head changeset has no SHA yet. On push, Commands
 * verifies the uploaded pack's checksums, classifies the pushed refs and reads the pack, then runs
 * ImportGitPackage, which refuses commits on those recorded branches before importing under a
 * storage lock. On fetch, GetPackFile maps the client's wanted and common SHAs to changeset ids,
 * computes the changesets to send and writes them into a temporary pack file. LookupCommit reports
 * whether a SHA already maps to a changeset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using LibGit2Sharp;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.GitRepo.Pack;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.GitRepo
{
    /// <summary>
    /// Created for every request served to a git client,
    /// through the LibGit2Sharp.LookupRepository delegate.
    /// </summary>
    internal class RepositoryProxy : IRepositoryProxy
    {
        /// <summary>
        /// Stores the repository identity and collaborators. The IPlasticOperations arguments are
        /// only kept here and handed to the puller, mapper, updater and tag puller that
        /// ImportGitPackage builds for each push.
        /// </summary>
        internal RepositoryProxy(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            GitXlinkTranslator translator,
            DiffOptions diffOptions,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            PlasticRevisionTreeRetriever.IPlasticOperations revisionTreeRetrieverOperations,
            GitDataUploader.IPlasticOperations dataUploaderOperations,
            TreeLoader.IPlasticOperations treeLoaderOperations,
            GitBranchReferenceMapper.IPlasticOperations referenceMapperOperations,
            BranchHeadsUpdater.IPlasticOperations branchHeadsUpdateOperations,
            GitTagPuller.IPlasticOperations gitTagPullerOperations,
            GitChangesetPuller.IPlasticOperations changesetPullerOperations
        ) {
            mRepInfo = repInfo;
            mHashAlgorithmType = hashAlgorithmType;
            mGitXlinkTranslator = translator;
            mDiffOptions = diffOptions;
            mFindQuery = findQuery;
            mCalculateChangesetWalk = calculateChangesetWalk;

            mRevisionTreeRetrieverOperations = revisionTreeRetrieverOperations;
            mDataUploaderOperations = dataUploaderOperations;
            mTreeLoaderOperations = treeLoaderOperations;
            mReferenceMapperOperations = referenceMapperOperations;
            mBranchHeadsUpdateOperations = branchHeadsUpdateOperations;
            mTagPullerOperations = gitTagPullerOperations;
            mChangesetPullerOperations = changesetPullerOperations;
        }

        // this is where the receive pack (push) is processed
        public IEnumerable<CommandResult> Commands(IEnumerable<PktCommand> commands, String idxpath)
        {
            // The incoming path may mix separators, so it is normalised first. This normalised
            // path is the one checked and later disposed, while the raw idxpath is still what
            // PackageObjectDumper receives.
            String packpath = CleanPackagePath(idxpath);
            // Checksums of both the index and the pack are verified before anything is read, so a
            // corrupt upload throws here and nothing is imported.
            VerifyPackFilesIntegrity(packpath);

            // Splits the pushed commands into heads, tags and unsupported refs. Unsupported refs
            // already carry their error result and take no part in the import.
            UpdatedReferencesCalculator.UpdatedReferences updatedReferences =
                UpdatedReferencesCalculator.CalculateUpdatedReferences(commands);

            try
            {
                using (var objdb = new PackObjectDatabase(packpath))
                {
                    var package = new GitPackage(objdb);
                    // "master" is passed as the default branch name. The heads and tags lists tell
                    // the package which commits the pushed refs point to.
                    CommitList commitList = package.ReadPackage(
                        updatedReferences.Heads, updatedReferences.Tags, "master");

                    using (var gitpuller = new GitPuller(package))
                    {
                        ImportGitPackage(
                            gitpuller,
                            commitList,
                            updatedReferences.HeadsRefs,
                            updatedReferences.TagsRefs,
                            objdb,
                            idxpath);
                    }
                }
            }
            finally
            {
                // Runs whether the import succeeded or threw, removing the uploaded pack files for
                // this request.
                GitPackFilesDisposer.DisposePackageFiles(packpath);
            }

            // Reached only if the import did not throw. Each supported ref has an ok result and
            // each unsupported ref its error, in the order the client sent them.
            return updatedReferences.ResultCommands;
        }

        public String GetPackFile(
            IEnumerable<ObjectId> wants,
            IEnumerable<ObjectId> common,
            PackBuilderProgress progress)
        {
            // Declared outside the try so the finally can stop the progress worker when the walk
            // or the pack building throws. It stays null if the failure comes before it is
            // created.
            ExportProgressUpdater progressUpdater = null;

            try
            {
                // A read-only view of the git mapping storage for this repository GUID, used to
                // translate SHAs to changeset ids and back.
                ReadonlySyncStorage readonlyStorage = ReadonlySyncStorage.Build(
                    "git", null, mRepInfo.GUID);

                var commonIds = new List<long>();
                foreach (ObjectId commitsha1 in common)
                {
                    // The string overload of GetChangesetMapping returns the changeset id as a
                    // long for each SHA the client already has.
                    commonIds.Add(readonlyStorage.GetChangesetMapping(
                        commitsha1.Sha));
                }

                var wantedIds = new List<long>();
                foreach (ObjectId wantsha1 in wants)
                {
                    mLog.DebugFormat("want (rep:{0}) {1}", mRepInfo.Name, wantsha1.Sha);

                    wantedIds.Add(readonlyStorage.GetChangesetMapping(
                        wantsha1.Sha));
                }

                var options = new ChangesetWalkOptions();
                // The walk receives every changeset id that already has a SHA and is told to skip
                // unlinked changesets.
                options.AlreadyMappedCsetIds = readonlyStorage.GetAllChangesetIdsMapped();
                options.SkipUnlinkedCsets = true;

                ChangesetWalkResult walkResult = mCalculateChangesetWalk.Calculate(
                    mRepInfo.Id,
                    commonIds,
                    wantedIds,
                    options);

                StatusContainer statusData = new StatusContainer();
                // this progress is just for the client's progress bar
                progressUpdater = new ExportProgressUpdater(
                    statusData, progress);
                // The updater runs on a thread-pool thread, reading the StatusContainer that is
                // also handed to pack building, until Finish is called in the finally.
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                    progressUpdater.UpdateProgress));

                // Sorted in place with ChangesetSorter before the list is built for packing.
                walkResult.Changesets.Sort(new ChangesetSorter());

                var changesetList = new ChangesetList(
                    walkResult.Changesets,
                    walkResult.Merges);

                // Returns the path of a new temporary pack file. BuildPackFile deletes that file
                // itself if writing fails.
                return BuildPackFile(changesetList, readonlyStorage, statusData);
            }
            finally
            {
                if (progressUpdater != null)
                    progressUpdater.Finish();
            }
        }

        public IEnumerable<KeyValuePair<ObjectId, String>> ListReferences()
        {
            List<KeyValuePair<ObjectId, String>> references =
                new List<KeyValuePair<ObjectId, String>>();

            ReadonlySyncStorage readonlyStorage = ReadonlySyncStorage.Build(
                    "git", null, mRepInfo.GUID);

            List<BranchInfo> branches = BranchesRetriever.GetBranches(
                mRepInfo.Id, mFindQuery);
            BranchesRetriever.CheckDuplicatedBranches(branches, mRepInfo.Name);

            // Commands on this same instance reads this field in CheckPushConflicts, and no other
            // code assigns it. A push handled without a prior ListReferences call therefore finds
            // it null.
            mReferencesWithHeadNotMapped = GetBranchReferencesWithHeadNotMapped(readonlyStorage, branches);

            FillBranchReferences(readonlyStorage, branches, references, mFindQuery);

            List<MarkerInfo> tagMarkers = MarkersRetriever.GetMarkers(
                mRepInfo.Id, mFindQuery);

            // Tags are appended after all branch entries, so HEAD and every refs/heads entry
            // precede any refs/tags entry.
            FillTagReferences(tagMarkers, readonlyStorage, references);

            foreach(KeyValuePair<ObjectId, String> r in references)
            {
                mLog.DebugFormat("ListReferences (rep:{0}) {1} - {2}",
                    mRepInfo.Name, r.Key.Sha, r.Value);
            }

            return references;
        }

        public bool LookupCommit(ObjectId commit)
        {
            // A result of -1 from GetChangesetId counts as not mapped, so a commit is known only
            // when its SHA already maps to a changeset.
            return GetStorageMappingsForLookup().GetChangesetId(commit.Sha) != -1;
        }

        void ImportGitPackage(
            GitPuller gitPuller,
            CommitList commitList,
            List<ForeignReference> headRefs,
            List<ForeignReference> tagRefs,
            ObjectDatabase objDatabase,
            string idxpath)
        {
            // Commits are processed and checked before the storage lock is taken, so a conflicting
            // push is rejected without holding the lock.
            List<GitCommit> gitCommits = gitPuller.ProcessCommits(commitList);

            CheckPushConflicts(gitCommits, gitPuller);

            StorageLock importLock = StorageLock.Get(
                "git", null, mRepInfo.GUID);

            // The lock uses the same "git" and GUID pair as the storage, so pushes to one
            // repository run one at a time. The lock is released in the outer finally, after
            // storage.Close.
            importLock.Lock(
                string.Format(
                    "The server is already attending a git push operation in the repository '{0}'. Please, try again later.",
                    mRepInfo.Name)); try
            {
                var storage = SyncStorage.BuildSyncStorage(
                    "git", null, mRepInfo.GUID); try
                {
                    GitRevisionStorage gitRevisionStorage = GitRevisionStorage.Build(
                        storage.GetStorageFolder());

                    // Pack objects are copied into the storage objects folder before any commit is
                    // pulled. The tree mapper below reads commit objects from that folder's parent
                    // directory.
                    PackageObjectDumper.Dump(idxpath, storage.GetObjectsFolder());

                    GitBranchReferenceMapper branchMapper = new GitBranchReferenceMapper(
                        storage,
                        "master",
                        mReferenceMapperOperations);

                    // Mappings for the pushed heads are set up before the resolver and puller use
                    // branchMapper. "master" is the default branch, the same name given to
                    // ReadPackage.
                    branchMapper.InitializeMappings(headRefs,
                        "master");

                    GitBranchResolver branchResolver = new GitBranchResolver(gitPuller, branchMapper);

                    // The new StatusContainer is not shared with anything else here, and changeset
                    // ownership is taken from the commit author.
                    GitChangesetPuller changesetPuller = new GitChangesetPuller(
                        mRepInfo,
                        mHashAlgorithmType,
                        gitPuller,
                        mGitXlinkTranslator,
                        gitRevisionStorage,
                        storage,
                        branchResolver,
                        mRevisionTreeRetrieverOperations,
                        mDataUploaderOperations,
                        mTreeLoaderOperations,
                        mChangesetPullerOperations,
                        mDiffOptions,
                        new StatusContainer(),
                        SyncCommit.PlasticOwnerType.Author,
                        new string[0]);

                    var treeMapper = new GitPushTreeMapper(
                        gitRevisionStorage,
                        objDatabase,
                        new CommitObjectsStorage(Path.GetDirectoryName(storage.GetObjectsFolder())));
                    // ImportEmptyBranches later looks up each head's SHA in storage, so it can
                    // only find commits that this step has already pulled and mapped.
                    changesetPuller.PullCommits(gitCommits, treeMapper);

                    BranchHeadsUpdater.UpdateBranchHeads(storage, gitPuller, branchMapper, mBranchHeadsUpdateOperations);

                    ImportEmptyBranches(headRefs, storage, branchMapper);

                    GitTagPuller.PullTags(storage, tagRefs, gitPuller, mTagPullerOperations);
                }
                finally
                {
                    // Closed inside the locked region, before the outer finally releases the lock.
                    storage.Close();
                }
            }
            finally
            {
                importLock.Release();
            }
        }

        /// <summary>
        /// For each pushed head whose SHA already maps to a changeset, asks branchMapper for the
        /// branch reference at that changeset. The returned value is discarded, so the call matters
        /// only for its effect through the mapper. Heads whose SHA maps to -1 are skipped.
        /// </summary>
        static void ImportEmptyBranches(
            List<ForeignReference> headRefs,
            SyncStorage storage,
            GitBranchReferenceMapper branchMapper)
        {
            // create empty branches
            foreach (ForeignReference headRef in headRefs)
            {
                long cset = storage.GetChangesetMapping(headRef.Revision);
                if (cset != -1)
                {
                    branchMapper.GetBranchReference(headRef, cset);
                }
            }
        }

        void CheckPushConflicts(List<GitCommit> changesets, GitPuller puller)
        {
            // We cannot push into branches that has heads not mapped yet
            Dictionary<string,object> branchesToCheckCache = new Dictionary<string,object>();
            // The dictionary is used as a set. Add throws on a duplicate key, so each name must
            // appear only once in mReferencesWithHeadNotMapped. The field is null if
            // ListReferences has not run on this instance.
            foreach(string reference in mReferencesWithHeadNotMapped)
            {
                branchesToCheckCache.Add(reference, null);
            }

            // Verify if there is any commit in a conflicted branch
            foreach (GitCommit commit in changesets)
            {
                // GetReferenceName's result must use the same form as the names built in
                // GetBranchReferencesWithHeadNotMapped. If any pushed commit resolves to a branch
                // whose head has no SHA yet, the whole push throws before the lock is taken.
                string referenceName = puller.GetReferenceName(commit.Revision);
                if (branchesToCheckCache.ContainsKey(referenceName))
                    throw new Exception("The branch cannot be pushed because there are commits not mapped by the Plastic SCM server yet. Please, wait some minutes and retry the operation.");
            }
        }

        IReadonlyChangesetStorage GetStorageMappingsForLookup()
        {
            // Opened on the first LookupCommit and reused for the rest of this proxy's life.
            if (mReadonlyChangesetStorage == null)
            {
                mReadonlyChangesetStorage = SyncStorage.GetReadonlyChangesetStorage(
                    "git", null, mRepInfo.GUID);
            }

            return mReadonlyChangesetStorage;
        }

        void FillBranchReferences(
            ReadonlySyncStorage readonlyStorage,
            List<BranchInfo> branches,
            List<KeyValuePair<ObjectId, String>> references,
            IGitRepoFindQuery findQuery)
        {
            // Built once per call and reused for every branch when computing its last valid
            // reference.
            LastValidBranchReferenceCalculator.ChangesetIgnorer changesetIgnorer =
                LastValidBranchReferenceCalculator.BuildChangesetIgnorer(
                    mRepInfo.Id, findQuery);

            Dictionary<string, object> duplicatedBranchReferences = new Dictionary<string, object>();

            foreach (BranchInfo brInfo in branches)
            {
                TranslatedForeignReference translatedReference =
                    readonlyStorage.GetBranchMapping(brInfo.Id);

                // Branches with no git mapping, or whose mapping holds changeset id -1, are not
                // advertised.
                if (translatedReference == null)
                    continue;

                if (translatedReference.CsetId == -1)
                    continue;

                string lastValidReference =
                    LastValidBranchReferenceCalculator.CalculateLastValidReference(
                        mRepInfo.Id,
                        brInfo,
                        changesetIgnorer,
                        readonlyStorage,
                        mFindQuery);

                // A null last valid reference also keeps the branch out of the list.
                if (lastValidReference == null)
                    continue;

                string branchReference = "refs/heads/" + translatedReference.Reference;

                // The main branch is advertised twice at the same SHA: first as HEAD, then under
                // refs/heads.
                if (MainBranchChecker.IsMainBranch(brInfo))
                {
                    references.Add(new KeyValuePair<ObjectId, String>(new ObjectId(lastValidReference), "HEAD"));
                }

                references.Add(new KeyValuePair<ObjectId, String>(new ObjectId(lastValidReference), branchReference));

                // The entry was already added above, so a repeated name only logs a warning and
                // both entries stay in the list.
                if (duplicatedBranchReferences.ContainsKey(branchReference))
                {
                    mLog.WarnFormat("The reference name '{0}' for the branch '{1}' is duplicated. Probably, there are several branches with similar names like /main/task /main-task. The changed reference notificationhas been skipped in the git pull/clone operation",
                        branchReference, brInfo.Name);
                }
                else
                {
                    duplicatedBranchReferences.Add(branchReference, null);
                }
            }
        }

        void FillTagReferences(
            List<MarkerInfo> markers,
            ReadonlySyncStorage readonlyStorage,
            List<KeyValuePair<ObjectId, String>> references)
        {
            foreach(MarkerInfo markerInfo in markers)
            {
                // A tag is advertised only if its marker's changeset has a SHA and the marker has
                // a tag mapping. The long overload of GetChangesetMapping returns that SHA as a
                // string.
                if (!readonlyStorage.HasChangesetMapping(markerInfo.Changeset))
                    continue;

                TranslatedForeignReference tagRef = readonlyStorage.GetTagMapping(markerInfo.Id);

                if (tagRef == null)
                    continue;

                string gitSha = readonlyStorage.GetChangesetMapping(markerInfo.Changeset);

                references.Add(new KeyValuePair<ObjectId, String>(new ObjectId(gitSha),
                    "refs/tags/" + tagRef.Reference));
            }
        }

        /// <summary>
        /// Collects the names of branches whose head changeset has no SHA yet. CheckPushConflicts
        /// refuses pushes into these branches.
        /// </summary>
        List<string> GetBranchReferencesWithHeadNotMapped(ReadonlySyncStorage readonlyStorage, List<BranchInfo> branches)
        {
            List<string> referencesNotMapped = new List<string>();
            foreach (BranchInfo brInfo in branches)
            {
                // Branches with changeset==0 have changes on the xlink file on other Plastic repo,
                // but no actual changes between two commits in git.
                // That means Plastic synchronized the branch no problem, but there might not be commits in git
                if (brInfo.Changeset == 0)
                    continue;

                // Check if there is a pending branch to be imported.
                // The head has been updated but there are commits in the changeset not synchronized yet
                if (readonlyStorage.HasChangesetMapping(brInfo.Changeset))
                    continue;

                readonlyStorage.GetBranchMapping(brInfo.Id);

                TranslatedForeignReference translatedReference =
                    readonlyStorage.GetBranchMapping(brInfo.Id);

                // Uses the mapped git name when the branch already has one; otherwise uses the
                // name ReferenceNamesConverter derives from the branch.
                if (translatedReference != null)
                    referencesNotMapped.Add(translatedReference.Reference);
                else
                    referencesNotMapped.Add(ReferenceNamesConverter.GetBranchReferenceName(brInfo));
            }

            return referencesNotMapped;
        }

        static string BuildPackFile(
            ChangesetList changesetList,
            ReadonlySyncStorage readonlyStorage,
            StatusContainer status)
        {
            // A random file name in the temp folder. On success the file is left on disk and its
            // path is returned to the caller.
            string packFilePath = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                using (FileStream destination = new FileStream(packFilePath, FileMode.Create))
                {
                    GitServerPackBuilder.PackChangesets(changesetList,
                        destination, readonlyStorage, status);
                }

                return packFilePath;
            }
            catch
            {
                // The using block has already closed the stream when this runs. The partly written
                // file is deleted and the original exception is rethrown.
                File.Delete(packFilePath);
                throw;
            }
        }

        static void VerifyPackFilesIntegrity(string path)
        {
            string idxPath;
            string packPath;
            // Accepts either the index path or a base path without an extension. Example:
            // "/tmp/p1.idx" checks /tmp/p1.idx and /tmp/p1.pack, and "/tmp/p1" gives the same pair
            // by appending both extensions.
            if (path.EndsWith(".idx"))
            {
                idxPath = path;
                packPath = path.Replace(".idx", ".pack");
            }
            else
            {
                idxPath = path + ".idx";
                packPath = path + ".pack";
            }

            GitPackChecksum.Verify(idxPath);
            GitPackChecksum.Verify(packPath);
        }

        string CleanPackagePath(string idxpath)
        {
            // Example: C:\tmp//pack.idx becomes C:/tmp/pack.idx after the first two replacements.
            // It then takes the platform separator, giving C:\tmp\pack.idx on Windows.
            return idxpath.Replace("\\", "/")
                .Replace("//", "/")
                .Replace('/', Path.DirectorySeparatorChar);
        }

        RepositoryInfo mRepInfo;
        HashAlgorithmType mHashAlgorithmType;
        GitXlinkTranslator mGitXlinkTranslator;
        DiffOptions mDiffOptions;
        IGitRepoFindQuery mFindQuery;
        IGitRepoCalculateChangesetWalk mCalculateChangesetWalk;

        /// <summary>
        /// Null until the first LookupCommit fills it through GetStorageMappingsForLookup.
        /// </summary>
        IReadonlyChangesetStorage mReadonlyChangesetStorage;

        PlasticRevisionTreeRetriever.IPlasticOperations mRevisionTreeRetrieverOperations;
        GitDataUploader.IPlasticOperations mDataUploaderOperations;
        TreeLoader.IPlasticOperations mTreeLoaderOperations;
        GitBranchReferenceMapper.IPlasticOperations mReferenceMapperOperations;
        BranchHeadsUpdater.IPlasticOperations mBranchHeadsUpdateOperations;
        GitTagPuller.IPlasticOperations mTagPullerOperations;
        GitChangesetPuller.IPlasticOperations mChangesetPullerOperations;
        /// <summary>
        /// Set by ListReferences and read by CheckPushConflicts during a push on the same instance.
        /// </summary>
        List<string> mReferencesWithHeadNotMapped;

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
