/*
 * Pushes one commit to a named branch on the origin remote and reports whether the remote accepted
 * it. It builds a refspec, wraps it in a GitCommand with the caller's credentials and allowed
 * protocols, and runs it through GitProcessRunner.RunAsync with stdout discarded. A rejected push
 * is logged and turned into false, while any other failure propagates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server.Git;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitPush
    {
        /// <summary>
        /// Pushes the commit directly to refs/heads/&lt;branch&gt; on origin. Returns false only
        /// when stderr reports "! [rejected]"; any other failure throws GitProcessException.
        /// </summary>
        internal static async Task<bool> RunAsync(
            string workingDirectory,
            string commitSha,
            string remoteBranchName,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(3);
            args.Add("push");
            args.Add("origin");
            // The refspec names the remote ref in full, so commitSha "abc" and branch "main" give
            // "abc:refs/heads/main".
            args.Add(commitSha + ":refs/heads/" + remoteBranchName);

            GitCommand cmd = new GitCommand(
                workingDirectory,
                args,
                credentials,
                null,
                allowedGitProtocols);

            try
            {
                // Stdout is not captured. A nonzero exit throws GitProcessException, and
                // cancellation throws OperationCanceledException, which the filter below does not
                // catch.
                await GitProcessRunner.RunAsync(cmd, bufferPool, false, ct)
                    .ConfigureAwait(false);

                return true;
            }
            catch (GitProcessException ex) when (ex.StderrText.Contains("! [rejected]"))
            {
                // StderrText is raw, so credentials are stripped from it before logging.
                mLog.WarnFormat(
                    "The push failed to fast-forward the changes.{0}{1}",
                    Environment.NewLine,
                    RemoveUrlCredentials.FromText(ex.StderrText));
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
