/*
 * Creates a repository's first real changeset from the files of one git ref. PopulateAsync
 * bare-clones the ref into its own scratch directory and reads the head commit and its tree. It
 * drops entries under sync excluded paths, including paths relative to each Unity project root
 * found in the tree. It then uploads the remaining blobs under newly reserved revision ids and
 * checks them in on top of changeset 0 in an explicit transaction. On success the commit sha is
 * recorded against the created changeset, or against changeset 0 when nothing was checked in. On
 * failure, uploaded blob data and saved LFS ids are removed before the exception propagates, and
 * the scratch directory is removed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    internal static class PopulateGitWorkspace
    {
        internal static async Task<string> PopulateAsync(
            uint orgId,
            RepId repId,
            string gitUrl,
            string gitRefName,
            Codice.CM.Server.Git.GitCredentials? gitCredentials,
            string scratchRoot,
            SEID author,
            SEID user,
            string clientMachine,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // The "N" format yields a guid of 32 hex digits without dashes, so each call works in
            // a fresh directory under scratchRoot and concurrent populates do not share files.
            string scratchPath = Path.Combine(scratchRoot, "git-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratchPath);

            try
            {
                // TickCount is in milliseconds and is used only for the elapsed time in the final
                // log line.
                long ini = System.Environment.TickCount;

                await GitBareCloneByRef.RunAsync(
                    scratchPath, gitUrl, gitRefName, gitCredentials, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                // The sha read here is what the method returns on every successful path, including
                // the two empty ones below.
                string commitSha = await GitGetHeadCommit.RunAsync(
                    scratchPath, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                List<GitTreeEntry> entries = await GitGetTreeEntries.RunAsync(
                    scratchPath, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                if (entries.Count == 0)
                {
                    mLog.InfoFormat("Git repository '{0}' (ref '{1}') has no files. Nothing to populate.",
                        gitUrl, gitRefName);

                    // No checkin happens, so changeset 0 is recorded as the changeset that matches
                    // commitSha.
                    WorkbenchSyncChangesetAttribute.Set(orgId, repId, 0, commitSha);
                    return commitSha;
                }

                // Unity project roots are only searched for when some exclusions are relative to
                // those roots; otherwise the list is empty.
                IReadOnlyList<string> unityProjectRootsRelativeToRoot = GetUnityProjectRoots(
                    entries,
                    SyncExcludedItems.Paths.RelativeToUnityProjectRoots,
                    SyncExcludedItems.Paths.Comparison);

                List<string> excludedPathsRelativeToRoot = GitUnityProjectRoots.BuildExcludedPaths(
                    SyncExcludedItems.Paths.RelativeToRoot,
                    SyncExcludedItems.Paths.RelativeToUnityProjectRoots,
                    unityProjectRootsRelativeToRoot);

                // RemoveAll changes entries in place, so the id reservation, the upload and the
                // logged file count below all see only the files that will be populated.
                entries.RemoveAll(entry => GitUnityProjectRoots.IsExcluded(
                    entry.Path, excludedPathsRelativeToRoot, SyncExcludedItems.Paths.Comparison));

                if (entries.Count == 0)
                {
                    mLog.InfoFormat("Git repository '{0}' (ref '{1}') has no files to populate besides the sync excluded items.",
                        gitUrl, gitRefName);

                    WorkbenchSyncChangesetAttribute.Set(orgId, repId, 0, commitSha);
                    return commitSha;
                }

                // The root tree of changeset 0 supplies the parent changeset, branch and revision
                // info that the initial checkin builds on.
                TreeNode cset0Tree = DataQueryFactory.Get().GetChangesetTree(
                    orgId,
                    repId,
                    0,
                    false,
                    "/",
                    Constants.IMPLICIT_TRANSACTION);

                // One id is reserved per remaining entry; the upload pairs revIds with entries,
                // and the cleanup below deletes by the same list.
                List<long> revIds = DataQueryFactory.Get().GetNextRepositoryObjectIds(
                    orgId, repId, entries.Count);

                // Stays null if the upload throws, so the catch then has no LFS ids to remove.
                List<int> lfsRevisionIds = null;

                long createdChangesetId;

                try
                {
                    List<GitCheckinItemData> uploadedCiData = await GitBlobUploader.UploadAllAsync(
                        scratchPath,
                        entries,
                        revIds,
                        orgId,
                        repId,
                        DataStoreFactory.GetBlobStore(),
                        allowedGitProtocols,
                        bufferPool,
                        ct).ConfigureAwait(false);

                    // NewId is narrowed to int because the LFS id store takes int ids.
                    lfsRevisionIds = uploadedCiData
                        .Where(data => data.IsLfsStoredRevision)
                        .Select(data => (int)data.NewId)
                        .ToList();

                    WorkspaceStoreFactory.Get().SaveGitLfsRevisionIds(orgId, repId, lfsRevisionIds);

                    ChangedNode changedTree = BuildInitialPlasticChangedTree.FromGit(entries, uploadedCiData, cset0Tree.RevInfo);
                    CheckinSource source = new CheckinSource();
                    source.parentCset = cset0Tree.RevInfo.Changeset;

                    // The checkin runs in an explicit transaction that is committed only after
                    // CheckinOperation.Run returns; any exception rolls it back and is rethrown to
                    // the outer catch, which removes the uploaded data.
                    System.Guid transaction = TransactionManager.Get().Explicit.Create();

                    try
                    {
                        CheckinTreeResult checkinResult = Codice.CM.Server.Checkin.CheckinOperation.Run(
                            orgId,
                            repId,
                            cset0Tree.RevInfo.BranchId,
                            changedTree,
                            source,
                            CheckinOptions.None,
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
                }
                catch
                {
                    // Blob data is removed for every reserved id, whether or not its upload
                    // finished, because the transaction rollback does not undo blob store writes.
                    DataStoreFactory.GetBlobStore().RemoveFilesData(orgId, repId, revIds, false);
                    if (lfsRevisionIds != null)
                        WorkspaceStoreFactory.Get().RemoveGitLfsRevisionIds(
                            orgId, repId, new HashSet<int>(lfsRevisionIds));
                    throw;
                }

                // Reached only after the transaction has committed, so the recorded changeset
                // exists.
                WorkbenchSyncChangesetAttribute.Set(orgId, repId, createdChangesetId, commitSha);

                mLog.InfoFormat("Populated cloud workspace rep:{0} from git '{1}' ({2} files) in {3} ms",
                    repId, gitUrl, entries.Count, System.Environment.TickCount - ini);

                return commitSha;
            }
            finally
            {
                CleanupScratchDir.TryCleanup(scratchPath);
            }
        }

        /// <summary>
        /// Returns an empty array without scanning when no exclusions are relative to Unity project
        /// roots; otherwise derives the roots from every tree entry path using the given
        /// comparison.
        /// </summary>
        static IReadOnlyList<string> GetUnityProjectRoots(
            List<GitTreeEntry> entries,
            IReadOnlyList<string> excludedRelativeToUnityProjectRoots,
            System.StringComparison comparison)
        {
            if (excludedRelativeToUnityProjectRoots.Count == 0)
                return System.Array.Empty<string>();

            return GitUnityProjectRoots.FromPaths(entries.Select(entry => entry.Path), comparison);
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
