/*
 * Seeds a repository from a git ref. It bare-clones into a fresh scratch directory, reads the head
 * commit and the tree entries, and reserves one object id per entry. It then uploads blob contents
 * under those ids, registers the LFS-backed revisions, and checks in one changeset on top of
 * changeset 0 inside an explicit transaction. Whenever it returns, the value is the head commit
 * sha, including when the tree has no files and nothing is written.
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
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Git;
using Codice.CM.Server.Settings;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using GitCredentials = Codice.CM.Server.Git.GitCredentials;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class PopulateGitWorkspace
    {
        // Clone into scratch, list the tree entries, upload blobs, then build and commit the changeset. Scratch dir is always removed afterwards and uploaded blobs are removed on any throw.
        internal static async Task<string> PopulateAsync(
            uint orgId,
            RepId repId,
            string gitUrl,
            string gitRefName,
            GitCredentials? gitCredentials,
            string scratchRoot,
            SEID author,
            SEID user,
            string clientMachine,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // A random name per call keeps concurrent populations under the same scratchRoot from
            // sharing a directory.
            string scratchPath = Path.Combine(
                scratchRoot, "git-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratchPath);

            try
            {
                long ini = Environment.TickCount;
                await GitBareCloneByRef.RunAsync(
                    scratchPath, gitUrl, gitRefName,
                    gitCredentials, allowedGitProtocols, bufferPool, ct)
                    .ConfigureAwait(false);

                string commitSha = await GitGetHeadCommit.RunAsync(
                    scratchPath, allowedGitProtocols, bufferPool, ct)
                    .ConfigureAwait(false);

                List<GitTreeEntry> entries = await GitGetTreeEntries.RunAsync(
                    scratchPath, allowedGitProtocols, bufferPool, ct)
                    .ConfigureAwait(false);

                // With no entries, the method returns before any ids are reserved or any changeset
                // is created. The repository is left untouched and no sync attribute is set.
                if (entries.Count == 0)
                {
                    mLog.InfoFormat(
                        "Git repository '{0}' (ref '{1}') has no files. Nothing to populate.",
                        gitUrl, gitRefName);
                    return commitSha;
                }

                // Changeset 0's tree supplies the parent changeset, the branch id for the checkin
                // and the base RevInfo for the built tree.
                TreeNode cset0Tree = DataQueryFactory.Get().GetChangesetTree(
                    orgId, repId, 0L,
                    false, "/", Constants.IMPLICIT_TRANSACTION);

                // One id per entry, in entry order. GitBlobUploader pairs entries[i] with
                // revIds[i] and throws if the counts differ.
                List<long> revIds = DataQueryFactory.Get().GetNextRepositoryObjectIds(
                    orgId, repId, entries.Count);

                // LFS ids are tracked separately for cleanup.
                List<int>? lfsRevisionIds = null;

                CheckinTreeResult csCreated;
                try
                {
                    List<GitCheckinItemData> items = await GitBlobUploader.UploadAllAsync(
                        scratchPath, entries, revIds,
                        orgId, repId,
                        DataStoreFactory.GetBlobStore(),
                        allowedGitProtocols, bufferPool, ct)
                        .ConfigureAwait(false);

                    // LFS items keep their reserved id as NewId. These ids are saved before the
                    // checkin, so the outer catch must unregister them if anything later fails.
                    lfsRevisionIds = items
                        .Where(data => data.IsLfsStoredRevision)
                        .Select(data => (int)data.NewId)
                        .ToList();
                    WorkspaceStoreFactory.Get().SaveGitLfsRevisionIds(
                        orgId, repId, lfsRevisionIds);

                    // items lines up with entries because the uploader appends exactly one result
                    // per entry, in sequence.
                    ChangedNode root = BuildInitialPlasticChangedTree.FromGit(
                        entries, items, cset0Tree.RevInfo);

                    CheckinSource source = new()
                    {
                        parentCset = cset0Tree.RevInfo.Changeset
                    };

                    // Only the checkin runs in this transaction, committed only if
                    // CheckinOperation.Run returns. Blob uploads and LFS registration happen
                    // outside it and are undone by the outer catch instead.
                    Guid transaction = TransactionManager.Get().Explicit.Create();
                    try
                    {
                        csCreated = CheckinOperation.Run(
                            orgId, repId, cset0Tree.RevInfo.BranchId,
                            root, source, CheckinOptions.Default,
                            false, false,
                            author, transaction, user, clientMachine,
                            StoreOrganizationSettingsService.Get());

                        TransactionManager.Get().Explicit.Commit(transaction);
                    }
                    catch
                    {
                        TransactionManager.Get().Explicit.Rollback(transaction);
                        throw;
                    }
                }
                catch
                {
                    // Remove the blobs uploaded for the reserved ids.
                    DataStoreFactory.GetBlobStore().RemoveFilesData(
                        orgId, repId, revIds, false);

                    // LFS ids were registered above; unregister them.
                    if (lfsRevisionIds != null)
                        WorkspaceStoreFactory.Get().RemoveGitLfsRevisionIds(
                            orgId, repId, new HashSet<int>(lfsRevisionIds));

                    throw;
                }

                // Links the new changeset id to the commit sha. It runs after the commit, outside
                // the block whose catch removes the uploaded blobs.
                WorkbenchSyncChangesetAttribute.Set(
                    orgId, repId, csCreated.CreatedChangesetId, commitSha);

                mLog.InfoFormat(
                    "Populated cloud workspace rep:{0} from git '{1}' ({2} files) in {3} ms",
                    repId, gitUrl, entries.Count, Environment.TickCount - ini);

                return commitSha;
            }
            finally
            {
                // Runs on success, on the early empty-tree return and on failure. TryCleanup logs
                // instead of throwing, so it cannot replace the exception in flight.
                CleanupScratchDir.TryCleanup(scratchPath);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger(
            "GitWorkspace");
    }
}
