/*
 * Decides whether a published commit is reachable from a head commit on a remote Git repository by
 * fetching only recent history into a scratch repository that is removed afterwards. It first
 * fetches commits since a cutoff one day before the publish time and asks rev-list. When the
 * server refuses that fetch, IsMergedByDepthAsync fetches ever deeper until the commit appears,
 * the history runs out or the fetched history ends before the cutoff.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.Git;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class CheckGitPublishMerged
    {
        internal static async Task<bool> IsMergedAsync(
            string gitUrl,
            string headCommitSha,
            string publishedCommitSha,
            DateTime publishUtcTime,
            GitCredentials? gitCredentials,
            string scratchRoot,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            long ini = Environment.TickCount;
            DateTime cutoffUtc = publishUtcTime - TimeSpan.FromDays(1);

            // A GUID in N format gives each call its own scratch directory, and the finally block
            // removes it on every exit, including failures and cancellation.
            string scratchPath = Path.Combine(
                scratchRoot,
                "git-" + Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(scratchPath);

            try
            {
                await GitInitWithOrigin.RunAsync(
                    scratchPath,
                    gitUrl,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                bool useDateFilter = await TryFetchSince(
                    scratchPath,
                    headCommitSha,
                    cutoffUtc,
                    gitCredentials,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                bool isMerged = useDateFilter
                    ? await GitRevList.ContainsAsync(
                      scratchPath, headCommitSha, publishedCommitSha,
                      allowedGitProtocols, bufferPool, ct).ConfigureAwait(false)
                    : await IsMergedByDepthAsync(
                      scratchPath, headCommitSha, publishedCommitSha,
                      cutoffUtc, 10, gitCredentials,
                      allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

                mLog.InfoFormat(
                    "Checked whether git '{0}' commit {1} is merged into {2}: {3} ({4} ms)",
                    RemoveUrlCredentials.FromText(gitUrl),
                    publishedCommitSha,
                    headCommitSha,
                    isMerged,
                    Environment.TickCount - ini);

                return isMerged;
            }
            finally
            {
                CleanupScratchDir.TryCleanup(scratchPath);
            }
        }

        /// <summary>
        /// Each round fetches depth commits back from the head, lists them and doubles the depth:
        /// 10, 20, 40 and on when called with 10. It returns false when a round lists no more
        /// commits than the previous one, or when every parentless commit, where the fetched
        /// history ends, is older than the cutoff.
        /// </summary>
        internal static async Task<bool> IsMergedByDepthAsync(
            string scratchPath,
            string headCommitSha,
            string publishedCommitSha,
            DateTime cutoffUtc,
            int initialDepth,
            GitCredentials? gitCredentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            int depth = initialDepth;
            int previousCount = 0;

            while (true)
            {
                await GitFetchCommitHistory.RunAsync(
                    scratchPath,
                    headCommitSha,
                    depth,
                    gitCredentials,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                var commits = await GitRevList.ListCommitsAsync(
                    scratchPath,
                    headCommitSha,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                if (Contains(commits, publishedCommitSha))
                    return true;

                if (commits.Count == previousCount)
                    return false; // The full repository history is already fetched

                if (AreBoundaryCommitsOlderThan(commits, cutoffUtc))
                    return false;

                previousCount = commits.Count;
                ct.ThrowIfCancellationRequested();
                // Any depth above int.MaxValue / 2 would overflow when doubled, so it jumps
                // straight to int.MaxValue.
                depth = depth > int.MaxValue / 2 ? int.MaxValue : depth * 2;
            }
        }

        /// <summary>
        /// Only a GitProcessException gives false, which sends the caller to the depth search;
        /// cancellation and other failures propagate.
        /// </summary>
        static async Task<bool> TryFetchSince(
            string scratchPath,
            string headCommitSha,
            DateTime cutoffUtc,
            GitCredentials? gitCredentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            try
            {
                await GitFetchCommitHistory.RunSinceAsync(
                    scratchPath,
                    headCommitSha,
                    cutoffUtc,
                    gitCredentials,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false);

                return true;
            }
            catch (GitProcessException ex)
            {
                // Older servers do not allow deepen-since
                mLog.InfoFormat(
                    "Fetching the commits since {0} failed, fetching by depth: {1}",
                    cutoffUtc,
                    ex.Message);

                return false;
            }
        }

        static bool Contains(
            System.Collections.Generic.List<GitRevListCommit> commits,
            string sha)
        {
            foreach (GitRevListCommit commit in commits)
            {
                // Hex digits are compared ignoring case, so upper and lower case SHAs match.
                if (commit.Sha.Equals(sha, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks only parentless commits; true when none is at or after the cutoff, which includes
        /// a list with no parentless commit at all.
        /// </summary>
        static bool AreBoundaryCommitsOlderThan(
            System.Collections.Generic.List<GitRevListCommit> commits,
            DateTime cutoffUtc)
        {
            foreach (GitRevListCommit commit in commits)
            {
                if (commit.HasParents)
                    continue;

                if (commit.CommitterUtcTime >= cutoffUtc)
                    return false;
            }

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
