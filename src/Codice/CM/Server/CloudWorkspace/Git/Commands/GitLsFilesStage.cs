/*
 * Lists index entries for given pathspecs by running git ls-files --stage -z and parsing its
 * NUL-separated records into GitIndexEntry values. RunAsync passes one pathspec to one git
 * process; RunBatchAsync splits many pathspecs across several git processes, keeping each batch's
 * pathspec text within a length budget, and concatenates the results in input order. Every
 * invocation sets GIT_LITERAL_PATHSPECS so specs match as literal paths, and the "--" argument
 * keeps a spec that starts with a dash from being read as an option. A non-zero git exit surfaces
 * as GitProcessException from GitProcessRunner.RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    static class GitLsFilesStage
    {
        internal static async Task<List<GitIndexEntry>> RunAsync(
            string workingDirectory,
            string pathSpec,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = BuildArgs();
            args.Add(pathSpec);

            List<GitIndexEntry> result = await RunWithArgsAsync(
                workingDirectory,
                args,
                allowedGitProtocols,
                bufferPool,
                ct).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// An empty pathSpecs list returns an empty result without starting git. Each batch takes
        /// at least one spec, so a spec longer than the budget still runs, alone in its own batch.
        /// </summary>
        internal static async Task<List<GitIndexEntry>> RunBatchAsync(
            string workingDirectory,
            List<string> pathSpecs,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<GitIndexEntry> result = new List<GitIndexEntry>();

            int next = 0;

            while (next < pathSpecs.Count)
            {
                List<string> args = BuildArgs();
                // Each spec costs its length plus ARG_SEPARATOR_LENGTH: specs of 10 and 20
                // characters cost 13, then 36 in total, and the next spec joins this batch only if
                // the total would stay at or under MAX_PATHSPECS_LENGTH.
                int runningLength = 0;
                do
                {
                    args.Add(pathSpecs[next]);
                    runningLength += pathSpecs[next].Length + ARG_SEPARATOR_LENGTH;
                    next++;
                } while (next < pathSpecs.Count &&
                         runningLength + pathSpecs[next].Length + ARG_SEPARATOR_LENGTH <= MAX_PATHSPECS_LENGTH);

                result.AddRange(await RunWithArgsAsync(
                    workingDirectory,
                    args,
                    allowedGitProtocols,
                    bufferPool,
                    ct).ConfigureAwait(false));
            }

            return result;
        }

        /// <summary>
        /// Returns a fresh list on each call because callers append pathspecs to it; "--" must be
        /// the last fixed argument so every appended spec follows it.
        /// </summary>
        static List<string> BuildArgs()
        {
            List<string> args = new List<string>();
            args.Add("ls-files");
            args.Add("--stage");
            args.Add("-z");
            args.Add("--");
            return args;
        }

        static async Task<List<GitIndexEntry>> RunWithArgsAsync(
            string workingDirectory,
            List<string> args,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            GitCommand cmd = new GitCommand(
                workingDirectory,
                args,
                null,
                LITERAL_PATHSPECS_ENV,
                allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd,
                bufferPool,
                true,
                ct)
                    .ConfigureAwait(false);

            return ParseOutput(result.StdoutBytes);
        }

        /// <summary>
        /// Stdout is decoded as UTF-8 so non-ASCII paths keep their characters; the stage field is
        /// located so the path can be found after it, but its value is not kept.
        /// </summary>
        static List<GitIndexEntry> ParseOutput(byte[] stdoutBytes)
        {
            List<GitIndexEntry> entries = new List<GitIndexEntry>();
            string stdout = Encoding.UTF8.GetString(stdoutBytes);

            // With -z, git terminates each record with NUL instead of LF.
            // StringSplitOptions.RemoveEmptyEntries guards against a trailing
            // NUL producing a phantom empty entry.
            string[] lines = stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                // Format written by git ls-files --stage:
                //   <mode> <sha> <stage>\t<path>
                string line = lines[i];

                int spaceBeforeSha = line.IndexOf(' ');
                int spaceBeforeStage = line.IndexOf(' ', spaceBeforeSha + 1);
                int tabBeforePath = line.IndexOf('\t', spaceBeforeStage + 1);

                // For "100644 <id> 0\tdir/a b.txt" the mode is "100644", the id is the text
                // between the first two spaces, and the path is everything after the tab, spaces
                // included.
                entries.Add(new GitIndexEntry(
                    line.Substring(0, spaceBeforeSha),
                    line.Substring(spaceBeforeSha + 1, spaceBeforeStage - spaceBeforeSha - 1),
                    line.Substring(tabBeforePath + 1)));
            }

            return entries;
        }

        const int MAX_PATHSPECS_LENGTH = 30000;
        const int ARG_SEPARATOR_LENGTH = 3;

        /// <summary>
        /// Passed as extra environment to every ls-files run so git treats wildcard and magic
        /// characters in pathspecs literally.
        /// </summary>
        static readonly Dictionary<string, string> LITERAL_PATHSPECS_ENV = new Dictionary<string, string>
        {
            { "GIT_LITERAL_PATHSPECS", "1" }
        };
    }
}
