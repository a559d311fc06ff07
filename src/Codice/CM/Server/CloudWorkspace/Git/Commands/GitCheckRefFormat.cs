/*
 * Asks git whether a string is acceptable as a branch name by running check-ref-format --branch in
 * the system temp directory. A normal return means valid. Exit code 128 with git's "is not a valid
 * branch name" message means invalid. Any other failure propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitCheckRefFormat
    {
        internal static async Task<bool> IsValidBranchNameAsync(
            string branchName,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            List<string> arguments = new List<string>(3);
            arguments.Add("check-ref-format");
            arguments.Add("--branch");
            arguments.Add(branchName);

            GitCommand gitCommand = new GitCommand(
                Path.GetTempPath(),
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            try
            {
                await GitProcessRunner.RunAsync(gitCommand, bufferPool, false, ct)
                    .ConfigureAwait(false);
                // GitProcessRunner reports a failing run as GitProcessException, so reaching this
                // line means git accepted the name.
                return true;
            }
            catch (GitProcessException ex) when (ex.ExitCode == 128 && ex.StderrText.Contains("is not a valid branch name"))
            {
                return false;
            }
        }
    }
}
