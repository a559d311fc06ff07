/*
 * Queries commit history by running git rev-list from a starting sha, either to test whether one
 * commit is reachable or to list every reachable commit with its committer time and whether it has
 * parents. Both paths set GIT_NO_LAZY_FETCH through ExtraEnv and capture stdout through
 * GitProcessRunner.RunAsync. That call throws on a nonzero exit or on cancellation, so parsing
 * only ever sees output from a successful run. Stdout is decoded as ASCII and split on '\n'.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Text;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    /// <summary>
    /// One parsed rev-list line, holding the commit sha, its committer time in UTC and whether any
    /// parent was listed.
    /// </summary>
    internal readonly struct GitRevListCommit
    {
        internal readonly string Sha;
        internal readonly DateTime CommitterUtcTime;
        /// <summary>
        /// False for a commit with no parents, such as a root commit.
        /// </summary>
        internal readonly bool HasParents;

        internal GitRevListCommit(string sha, DateTime committerUtcTime, bool hasParents)
        {
            Sha = sha;
            CommitterUtcTime = committerUtcTime;
            HasParents = hasParents;
        }
    }

    internal static class GitRevList
    {
        /// <summary>
        /// True when commitSha (case-insensitive) appears in the history of fromSha.
        /// GIT_NO_LAZY_FETCH stops git from fetching missing objects from a promisor remote, so
        /// missing objects make the run fail instead.
        /// </summary>
        internal static async Task<bool> ContainsAsync(
            string workingDirectory,
            string fromSha,
            string commitSha,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(2);
            args.Add("rev-list");
            args.Add(fromSha);

            Dictionary<string, string> extraEnv = new Dictionary<string, string>(1);
            // ExtraEnv is applied before GitProcessRunner's fixed overrides, none of which touch
            // this key, so the value reaches git unchanged.
            extraEnv[LAZY_FETCH_ENV] = "1";

            GitCommand cmd = new GitCommand(
                workingDirectory,
                args,
                null,
                extraEnv,
                allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd,
                bufferPool,
                true,
                ct)
                .ConfigureAwait(false);

            string stdout = Encoding.ASCII.GetString(result.StdoutBytes);
            string[] lines = stdout.Split('\n');

            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // The match is on the whole trimmed line, so only a full sha matches. A prefix of
                // a sha never matches, even with different letter case.
                if (trimmed.Equals(commitSha, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns one entry for each commit rev-list prints from fromSha, in rev-list's output
        /// order. A non-numeric timestamp field makes long.Parse throw FormatException.
        /// </summary>
        internal static async Task<List<GitRevListCommit>> ListCommitsAsync(
            string workingDirectory,
            string fromSha,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(4);
            args.Add("rev-list");
            // --timestamp puts the committer time as unix seconds before each sha, and --parents
            // appends the parent shas, which is the layout ParseCommits expects.
            args.Add("--timestamp");
            args.Add("--parents");
            args.Add(fromSha);

            Dictionary<string, string> extraEnv = new Dictionary<string, string>(1);
            extraEnv[LAZY_FETCH_ENV] = "1";

            GitCommand cmd = new GitCommand(
                workingDirectory,
                args,
                null,
                extraEnv,
                allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd,
                bufferPool,
                true,
                ct)
                .ConfigureAwait(false);

            string stdout = Encoding.ASCII.GetString(result.StdoutBytes);
            return ParseCommits(stdout);
        }

        /// <summary>
        /// Each line reads "&lt;committer unix seconds&gt; &lt;sha&gt; [&lt;parent sha&gt;...]".
        /// For example, "100 aaa bbb" gives sha aaa, time 100 seconds after the epoch in UTC, and
        /// HasParents true. Lines with fewer than two fields, such as the trailing empty line, are
        /// skipped.
        /// </summary>
        static List<GitRevListCommit> ParseCommits(string output)
        {
            List<GitRevListCommit> result = new List<GitRevListCommit>();
            string[] lines = output.Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                // Fields are split on single spaces, so the sha is always fields[1] and any
                // parents follow it.
                string[] fields = lines[i].Trim().Split(' ');
                if (fields.Length < 2)
                {
                    continue;
                }

                long unixSeconds = long.Parse(fields[0], CultureInfo.InvariantCulture);

                result.Add(new GitRevListCommit(
                    fields[1],
                    DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime,
                    fields.Length > 2));
            }

            return result;
        }

        const string LAZY_FETCH_ENV = "GIT_NO_LAZY_FETCH";
    }
}
