/*
 * Brings a repository up to date with the current head of a git ref. Pull asks the remote for the
 * head sha and stops early if the head is still the loaded commit, or if a pending publish is
 * itself the head. When a pending publish is not reported as merged, it later checks that no path
 * the publish changed was changed again after it. Otherwise it fetches the needed commits without
 * blobs into a scratch directory and diffs the sync commit against the head, skipping excluded
 * paths. It then downloads and uploads only blobs whose content is new and checks the diff in on
 * top of syncCsetId in an explicit transaction. The result carries the head sha and, when
 * something was checked in, the new changeset id.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class PullGitWorkspaceChanges
    {
        internal static async Task<GitPullResult> Pull(
            uint orgId,
            RepId repId,
            string gitUrl,
            string gitRefName,
            string loadedCommitSha,
            long syncCsetId,
            string syncCommitSha,
            System.DateTime syncUtcTime,
            bool bDiscardPendingPublish,
            Codice.CM.Server.Git.GitCredentials? gitCredentials,
            string scratchRoot,
            SEID author,
            SEID user,
            string clientMachine,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // Milliseconds since start, used only for the elapsed time in the log line.
            long ini = System.Environment.TickCount;

            // Only the remote ref is queried here; nothing is cloned until the early exits below
            // have been ruled out.
            string headCommitSha = await GitLsRemote.RunAsync(
                gitUrl,
                gitRefName,
                gitCredentials,
                allowedGitProtocols,
                bufferPool,
                ct).ConfigureAwait(false);

            // The head has not moved since the loaded commit, so there is nothing to pull.
            if (headCommitSha == loadedCommitSha)
                return GitPullResult.Empty;

            // True only when a pending publish exists and is not reported as merged; it makes the
            // fetch include loadedCommitSha and enables the content check after the diff.
            bool bCheckPublishedContent = false;

            // A publish is pending when the sync commit differs from the loaded one;
            // bDiscardPendingPublish skips both publish checks, while the diff below still starts
            // at syncCommitSha.
            if (syncCommitSha != loadedCommitSha && !bDiscardPendingPublish)
            {
                // The head is the published commit itself, so it adds nothing beyond what was
                // published and no changeset is created.
                if (headCommitSha == syncCommitSha)
                    return GitPullResult.BuildWithoutChanges(headCommitSha);

                bool bIsPublishMerged = await CheckGitPublishMerged.IsMergedAsync(
                    gitUrl,
                    headCommitSha,
                    syncCommitSha,
                    syncUtcTime,
                    gitCredentials,
                    scratchRoot,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                bCheckPublishedContent = !bIsPublishMerged;
            }

            string scratchPath = Path.Combine(
                scratchRoot,
                "git-" + System.Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(scratchPath);
            try
            {
                try
                {
                    // loadedCommitSha is fetched only when the content check will need the
                    // loaded-to-sync diff; blobs are not fetched here but later, only for the
                    // entries that need content.
                    await GitInitAndFetchBlobless.RunAsync(
                        scratchPath,
                        gitUrl,
                        bCheckPublishedContent
                            ? new[] { loadedCommitSha, syncCommitSha, headCommitSha }
                            : new[] { syncCommitSha, headCommitSha },
                        gitCredentials,
                        allowedGitProtocols,
                        bufferPool,
                        ct).ConfigureAwait(false);
                }
                catch (GitProcessException e) when (IsCommitNotFound(e, syncCommitSha))
                {
                    // Exit code 128 with the sync sha in stderr is taken to mean the published
                    // commit is not on the remote, and this is reported as
                    // WORKBENCH_UPDATE_PUBLISH_NOT_FOUND instead of a raw git error.
                    throw BuildPublishNotFoundException(orgId, repId, syncCommitSha);
                }

                // Excluded paths are built from the Unity project roots of both commits, so the
                // diff skips them on either side.
                IReadOnlyList<string> excludedPaths = await GetExcludedPathsAsync(
                    scratchPath,
                    syncCommitSha,
                    headCommitSha,
                    SyncExcludedItems.Paths.RelativeToRoot,
                    SyncExcludedItems.Paths.RelativeToUnityProjectRoots,
                    SyncExcludedItems.Paths.Comparison,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                // The diff starts at the sync commit because syncCsetId holds that commit's
                // content; the same entries are reused by the content check and the checkin.
                List<GitDiffEntry> entries = await GitDiffTree.RunAsync(
                    scratchPath,
                    syncCommitSha,
                    headCommitSha,
                    excludedPaths,
                    true,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                // Runs after the diff because it checks the sync-to-head entries against the paths
                // the publish changed.
                if (bCheckPublishedContent)
                {
                    bool bIsPublishedContentInHead = await IsPublishedContentInHeadAsync(
                        scratchPath, loadedCommitSha, syncCommitSha, entries,
                        allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                    if (!bIsPublishedContentInHead)
                        throw BuildPublishNotMergedException(orgId, repId, syncCommitSha, gitRefName);
                }

                // An empty diff means the head differs from the sync commit only in excluded paths
                // or not in content; the head sha is still returned, without a changeset.
                if (entries.Count == 0)
                    return GitPullResult.BuildWithoutChanges(headCommitSha);

                long newChangesetId = await ApplyEntriesAsync(
                    orgId,
                    repId,
                    syncCsetId,
                    entries,
                    scratchPath,
                    gitCredentials,
                    author,
                    user,
                    clientMachine,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                mLog.InfoFormat("Pulled git '{0}' commit {1} into rep:{2} cset {3} ({4} changes) in {5} ms",
                    gitUrl, headCommitSha, repId, newChangesetId, entries.Count,
                    System.Environment.TickCount - ini);

                return GitPullResult.BuildWithChanges(headCommitSha, newChangesetId);
            }
            finally
            {
                CleanupScratchDir.TryCleanup(scratchPath);
            }
        }

        /// <summary>
        /// With no exclusions relative to Unity project roots, the root-relative list is returned
        /// as is and no tree is listed. Otherwise the roots from both commits are merged, so a
        /// project that exists in only one of them still has its exclusions applied. For example,
        /// roots "Game" in sync and "Game" plus "Tools/Sim" in head give exclusions under both
        /// "Game" and "Tools/Sim".
        /// </summary>
        static async Task<IReadOnlyList<string>> GetExcludedPathsAsync(
            string scratchPath,
            string syncCommitSha,
            string headCommitSha,
            IReadOnlyList<string> excludedRelativeToRoot,
            IReadOnlyList<string> excludedRelativeToUnityProjectRoots,
            System.StringComparison comparison,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            if (excludedRelativeToUnityProjectRoots.Count == 0)
                return excludedRelativeToRoot;

            List<string> syncRoots = await GetUnityProjectRootsAsync(
                scratchPath, syncCommitSha, comparison, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            List<string> headRoots = await GetUnityProjectRootsAsync(
                scratchPath, headCommitSha, comparison, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            // The set uses the comparer matching comparison, so under a case-insensitive
            // comparison roots that differ only in case count once.
            var unityProjectRoots = new HashSet<string>(syncRoots, System.StringComparer.FromComparison(comparison));
            unityProjectRoots.UnionWith(headRoots);

            return GitUnityProjectRoots.BuildExcludedPaths(
                excludedRelativeToRoot,
                excludedRelativeToUnityProjectRoots,
                unityProjectRoots);
        }

        /// <summary>
        /// Lists only the paths in the commit's tree that IsProjectMarkerPath accepts, then reduces
        /// them to project roots with FromPaths.
        /// </summary>
        static async Task<List<string>> GetUnityProjectRootsAsync(
            string scratchPath,
            string commitSha,
            System.StringComparison comparison,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            List<string> roots = await GitLsTreePaths.RunAsync(
                scratchPath,
                commitSha,
                GitUnityProjectRoots.IsProjectMarkerPath,
                allowedGitProtocols,
                bufferPool,
                ct).ConfigureAwait(false);

            return GitUnityProjectRoots.FromPaths(roots, comparison);
        }

        /// <summary>
        /// Reserves ids only for entries that need new content, fetches those blobs into the
        /// blobless repository, uploads them, saves the LFS revision ids and checks in. On any
        /// failure, including cancellation, the uploaded blob data and saved LFS ids are removed
        /// before rethrowing.
        /// </summary>
        static async Task<long> ApplyEntriesAsync(
            uint orgId,
            RepId repId,
            long syncCsetId,
            List<GitDiffEntry> entries,
            string scratchPath,
            Codice.CM.Server.Git.GitCredentials? gitCredentials,
            SEID author,
            SEID user,
            string clientMachine,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            List<GitTreeEntry> entriesToDownload = GetEntriesToDownload(entries);
            // When no entry needs content, for example a pull made only of deletes and moves, no
            // ids are requested.
            List<long> revIds = entriesToDownload.Count == 0
                ? new List<long>()
                : DataQueryFactory.Get().GetNextRepositoryObjectIds(orgId, repId, entriesToDownload.Count);

            List<int> lfsRevisionIds = null;

            try
            {
                // The earlier fetch brought no blobs, so each blob to upload is fetched by its hex
                // sha before UploadAllAsync reads it.
                await GitFetchObjects.RunAsync(
                    scratchPath,
                    GetHexShas(entriesToDownload),
                    gitCredentials,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                List<GitCheckinItemData> uploadedCiData = await GitBlobUploader.UploadAllAsync(
                    scratchPath,
                    entriesToDownload,
                    revIds,
                    orgId,
                    repId,
                    DataStoreFactory.GetBlobStore(),
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                lfsRevisionIds = GetLfsRevisionIds(uploadedCiData);
                WorkspaceStoreFactory.Get().SaveGitLfsRevisionIds(orgId, repId, lfsRevisionIds);

                // The last cancellation point: once the checkin starts, the token is no longer
                // checked.
                ct.ThrowIfCancellationRequested();

                return Checkin(
                    orgId,
                    repId,
                    syncCsetId,
                    entries,
                    BuildContentByPath(entriesToDownload, uploadedCiData),
                    author,
                    user,
                    clientMachine);
            }
            catch
            {
                DataStoreFactory.GetBlobStore().RemoveFilesData(orgId, repId, revIds, false);
                if (lfsRevisionIds != null)
                    WorkspaceStoreFactory.Get().RemoveGitLfsRevisionIds(
                        orgId, repId, new HashSet<int>(lfsRevisionIds));
                throw;
            }
        }

        /// <summary>
        /// Applies the diff entries to the tree of syncCsetId, taking new file content from
        /// contentByPath, and checks the result in with PullChanges, with syncCsetId as parent. The
        /// explicit transaction is committed only after the checkin returns and is rolled back on
        /// any exception, which is rethrown so the caller removes the uploaded data.
        /// </summary>
        static long Checkin(
            uint orgId,
            RepId repId,
            long syncCsetId,
            List<GitDiffEntry> entries,
            IReadOnlyDictionary<string, CheckinItemData> contentByPath,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // The tree of the sync changeset is the base the git diff is relative to, since the
            // diff starts at syncCommitSha.
            TreeNode cSetTree = DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, syncCsetId, false,
                "/", Constants.IMPLICIT_TRANSACTION);

            ChangedNode changedTree = BuildChangedTreeFromGitDiff.Build(cSetTree, entries, contentByPath);

            CheckinSource checkinSource = new CheckinSource();
            checkinSource.parentCset = syncCsetId;

            long createdChangesetId;
            System.Guid transaction = TransactionManager.Get().Explicit.Create();

            try
            {
                CheckinTreeResult checkinResult = Codice.CM.Server.Checkin.CheckinOperation.Run(
                    orgId,
                    repId,
                    cSetTree.RevInfo.BranchId,
                    changedTree,
                    checkinSource,
                    CheckinOptions.PullChanges,
                    false,
                    false,
                    author,
                    transaction,
                    user,
                    clientMachine,
                    Codice.CM.Server.Settings.StoreOrganizationSettingsService.Get());

                TransactionManager.Get().Explicit.Commit(transaction);
                createdChangesetId = checkinResult.CreatedChangesetId;
            }
            catch
            {
                TransactionManager.Get().Explicit.Rollback(transaction);
                throw;
            }

            return createdChangesetId;
        }

        /// <summary>
        /// Keeps diff order and builds each entry from the new mode, new sha and path; this order
        /// is what links entries to revIds and uploaded data.
        /// </summary>
        static List<GitTreeEntry> GetEntriesToDownload(List<GitDiffEntry> entries)
        {
            var result = new List<GitTreeEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                GitDiffEntry entry = entries[i];
                if (!NeedsContent(entry))
                    continue;

                result.Add(new GitTreeEntry(entry.NewMode, entry.NewHexSha, entry.Path));
            }
            return result;
        }

        /// <summary>
        /// Deletes and moves need no new blob. Entries that are not modifications need content. A
        /// modification needs content only when its sha changed, so a change with the same sha on
        /// both sides, such as a mode-only change, downloads nothing.
        /// </summary>
        static bool NeedsContent(GitDiffEntry entry)
        {
            if (entry.IsDeleted || entry.IsMove)
                return false;

            if (!entry.IsModified)
                return true;

            return !entry.NewHexSha.AsSpan()
                .SequenceEqual(entry.OldHexSha);
        }

        /// <summary>
        /// One hex sha per entry, in the same order as entries.
        /// </summary>
        static List<byte[]> GetHexShas(List<GitTreeEntry> entries)
        {
            List<byte[]> shas = new List<byte[]>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
                shas.Add(entries[i].HexSha);
            return shas;
        }

        static List<int> GetLfsRevisionIds(List<GitCheckinItemData> uploadedCiData)
        {
            var lfsRevisionIds = new List<int>();
            for (int i = 0; i < uploadedCiData.Count; i++)
            {
                if (uploadedCiData[i].IsLfsStoredRevision)
                    lfsRevisionIds.Add((int)uploadedCiData[i].NewId);
            }
            return lfsRevisionIds;
        }

        /// <summary>
        /// Assumes UploadAllAsync returns one item per entry in the same order, so index i pairs
        /// them; if a path occurs twice, the later item wins.
        /// </summary>
        static Dictionary<string, CheckinItemData> BuildContentByPath(
            List<GitTreeEntry> entriesToDownload,
            List<GitCheckinItemData> uploadedCiData)
        {
            var contentByPath = new Dictionary<string, CheckinItemData>(entriesToDownload.Count);
            for (int i = 0; i < entriesToDownload.Count; i++)
                contentByPath[entriesToDownload[i].Path] = uploadedCiData[i];
            return contentByPath;
        }

        /// <summary>
        /// publishedPaths holds the paths changed between the loaded and sync commits. Returns
        /// false as soon as any change since the publish touches one of them, as its path or as the
        /// source of a move; otherwise true. For example, if the publish changed "a.txt" and a
        /// later commit edits "a.txt", the result is false and the pull fails as not merged.
        /// </summary>
        static async Task<bool> IsPublishedContentInHeadAsync(
            string scratchPath,
            string loadedCommitSha,
            string syncCommitSha,
            List<GitDiffEntry> entriesSincePublish,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            HashSet<string> publishedPaths = await GitDiffTreePaths.RunAsync(
                scratchPath, loadedCommitSha, syncCommitSha,
                allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            foreach (GitDiffEntry entry in entriesSincePublish)
            {
                if (publishedPaths.Contains(entry.Path))
                    return false;

                if (entry.SrcPath != null && publishedPaths.Contains(entry.SrcPath))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The repository name is looked up only to fill the error message.
        /// </summary>
        static CmException BuildPublishNotMergedException(
            uint orgId, RepId repId, string publishedCommitSha, string gitRefName)
        {
            string repName = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name;
            return new CmException("WORKBENCH_UPDATE_PUBLISH_NOT_MERGED",
                repName, publishedCommitSha, gitRefName);
        }

        /// <summary>
        /// Matches the full commit sha in stderr with an ordinal comparison, combined with git's
        /// fatal exit status 128.
        /// </summary>
        static bool IsCommitNotFound(GitProcessException e, string commitSha)
        {
            return e.ExitCode == 128 &&
                e.StderrText.Contains(commitSha, System.StringComparison.Ordinal);
        }

        static CmException BuildPublishNotFoundException(uint orgId, RepId repId, string publishedCommitSha)
        {
            string repName = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name;
            return new CmException("WORKBENCH_UPDATE_PUBLISH_NOT_FOUND",
                repName, publishedCommitSha);
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
