using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.CloudWorkspace.Git.Lfs;
using Codice.CM.Server.Diff;
using Codice.CM.Server.Git.Lfs;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using SecurityManager;

using GitCredentials = Codice.CM.Server.Git.GitCredentials;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Publishes the changes between the workbench's sync changeset and its head as one Git
    /// commit on top of the synced commit, pushed to the connected branch or to a branch of its
    /// own. The commit is built in a blobless scratch repository that is removed afterwards.
    /// </summary>
    internal static class PushGitWorkspaceChanges
    {
        internal static async Task<PublishResult> Push(
            uint orgId,
            RepId repId,
            GitConnectionInfo gitConnection,
            GitCredentials? credentials,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            string scratchRoot,
            GitLfsClient lfsClient,
            Throttle lfsUploadThrottle,
            SEID user,
            string clientMachine,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            CheckAllowedPublishOperation.Check(
                orgId, repId,
                out long baseCsetId, out string syncCommitSha, out long headCsetId);

            List<Difference> diffs = Diff(
                orgId, repId, baseCsetId, headCsetId, user, clientMachine);

            // With no changes nothing is pushed. The sync attribute only moves to the new head,
            // so the next publish diffs from here.
            if (diffs.Count == 0)
            {
                WorkbenchSyncChangesetAttribute.MoveExistingValue(orgId, repId, headCsetId);
                return PublishResult.Empty;
            }

            // A Git branch cannot live below another one ("main/x" clashes with "main"), so the
            // publish branch is a branch of its own.
            string pushBranch = gitConnection.Branch;

            if (bPublishOnSubbranch)
            {
                pushBranch = subbranchName ?? "pr-" + Guid.NewGuid().ToString("N");

                if (!await GitCheckRefFormat.IsValidBranchNameAsync(
                        pushBranch, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false))
                {
                    throw new ArgumentException(
                        string.Format("'{0}' is not a valid Git branch name", pushBranch));
                }
            }

            string scratchPath = Path.Combine(
                scratchRoot, "git-" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(scratchPath);
            try
            {
                BuiltCommit commit = await BuildCommitAsync(
                    orgId, repId, gitConnection.RepositoryUrl, syncCommitSha, headCsetId,
                    diffs, comment, credentials, scratchPath, user,
                    allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                string commitSha = commit.CommitSha;

                // The LFS objects the commit points to must be on the server before the commit.
                await UploadGitLfsRevisions.UploadAsync(
                    orgId, repId, commit.LfsUploads, lfsClient, gitConnection.RepositoryUrl,
                    credentials, lfsUploadThrottle, bufferPool, user, ct).ConfigureAwait(false);

                ct.ThrowIfCancellationRequested();

                // The rejected push of a non-fast-forward means the branch moved away from the
                // synced commit, or the publish branch holds other work.
                if (!await GitPush.RunAsync(
                        scratchPath, commitSha, pushBranch, credentials,
                        allowedGitProtocols, bufferPool, ct).ConfigureAwait(false))
                {
                    throw bPublishOnSubbranch
                        ? BuildBranchInUseException(orgId, repId, pushBranch)
                        : BuildFoundConflictsException(orgId, repId, pushBranch);
                }

                mLog.InfoFormat(
                    "Workbench {0}@{1} published changeset {2} as commit {3} on '{4}'",
                    repId, orgId, headCsetId, commitSha, pushBranch);

                // The workbench head is linked to the pushed commit so that the next publish
                // starts from it.
                WorkbenchSyncChangesetAttribute.Set(orgId, repId, headCsetId, commitSha);

                return bPublishOnSubbranch
                    ? PublishResult.BuildOnSubbranch(commitSha, pushBranch)
                    : PublishResult.BuildOnTargetBranch(commitSha);
            }
            finally
            {
                CleanupScratchDir.TryCleanup(scratchPath);
            }
        }

        /// <summary>
        /// Fetches the synced commit without blobs, loads its tree into the index, applies the
        /// workbench diffs on it and commits the result with the synced commit as parent.
        /// </summary>
        static async Task<BuiltCommit> BuildCommitAsync(
            uint orgId,
            RepId repId,
            string gitUrl,
            string syncCommitSha,
            long headCsetId,
            List<Difference> diffs,
            string comment,
            GitCredentials? credentials,
            string scratchPath,
            SEID user,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            await GitInitAndFetchBlobless.RunAsync(
                scratchPath, gitUrl, new[] { syncCommitSha }, credentials,
                allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            await GitReadTree.RunAsync(
                scratchPath, syncCommitSha, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            List<PendingLfsUpload> lfsUploads = await ApplyDiffsToGitIndex.ApplyAsync(
                orgId, repId, headCsetId, diffs,
                BuildHashAlgorithmFilter.BuildLfsMatcher(orgId, repId, user),
                scratchPath, allowedGitProtocols, bufferPool, user, ct).ConfigureAwait(false);

            string treeSha = await GitWriteTree.RunAsync(
                scratchPath, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            string commitSha = await GitCommitTree.RunAsync(
                scratchPath, treeSha, syncCommitSha, comment ?? string.Empty,
                SecurityFactory.GetUser(orgId).GetNameFromSeid(user),
                allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            return new BuiltCommit(commitSha, lfsUploads);
        }

        static List<Difference> Diff(
            uint orgId,
            RepId repId,
            long baseCsetId,
            long headCsetId,
            SEID user,
            string clientMachine)
        {
            ChangesetInfo headCset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, headCsetId, Constants.IMPLICIT_TRANSACTION);

            return DiffOperation.Diff(
                orgId, repId, baseCsetId, headCset,
                null, null,
                "/", DiffModifiers.ReturnForApplying, null, null,
                Constants.IMPLICIT_TRANSACTION,
                user, clientMachine).DiffResult.Diffs;
        }

        static CmException BuildFoundConflictsException(
            uint orgId, RepId repId, string targetBranch)
        {
            return new CmException(
                "WORKBENCH_PUBLISH_FOUND_CONFLICTS",
                new object[] { GetWorkbenchName(orgId, repId), targetBranch });
        }

        static CmException BuildBranchInUseException(
            uint orgId, RepId repId, string branch)
        {
            return new CmException(
                "WORKBENCH_PUBLISH_BRANCH_IN_USE",
                new object[] { GetWorkbenchName(orgId, repId), branch });
        }

        static string GetWorkbenchName(uint orgId, RepId repId)
        {
            return RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name;
        }

        record BuiltCommit(string CommitSha, List<PendingLfsUpload> LfsUploads);

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
