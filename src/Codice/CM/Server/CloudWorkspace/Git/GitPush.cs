/*
 * Pushes a local branch to origin under its own name and also onto a second remote branch. Returns
 * true on success and false when git reports a rejected ref; any other failure propagates as
 * GitProcessException.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitPush
    {
        internal static async Task<bool> RunAsync(
            string workingDirectory,
            string localBranchName,
            string remoteBranchNameToFastForward,
            GitCredentials? credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // For local "feature" and target "main" the arguments are "push origin feature
            // feature:main", which updates both remote branches in one push.
            var args = new List<string>(4)
            {
                "push",
                "origin",
                localBranchName,
                localBranchName + ":" + remoteBranchNameToFastForward,
            };

            var cmd = new GitCommand(workingDirectory, args, credentials);

            try
            {
                await GitProcessRunner.RunAsync(cmd, bufferPool, false, ct).ConfigureAwait(false);
                return true;
            }
            catch (GitProcessException e) when (e.StderrText.Contains("! [rejected]"))
            {
                // Only a stderr that contains "! [rejected]" maps to false; other nonzero exits
                // are not caught here.
                mLog.WarnFormat(
                    "The push failed to fast-forward the changes.{0}{1}",
                    System.Environment.NewLine,
                    e.StderrText);

                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
