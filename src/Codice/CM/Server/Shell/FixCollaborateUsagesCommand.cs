/*
 * Admin shell command that recomputes storage usage for one organization, or for a list of ids
 * read from a text file, through the datalayer's FixCollaborateMigratedOrgUsage and the shared
 * usage monitor. Run parses the arguments, resolves the three services and stops with result 1 if
 * any is missing, then dispatches by mode. Single-org mode prints per-repository results to the
 * channel. File mode sorts the ids, processes them in that order and writes a semicolon-separated
 * report beside the input file. Arguments defaults to a dry run, so --execute must be given for
 * changes to be made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;

using DatalayerFs;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// This will recalculate the usage of the organization's repositories
    /// migrated from Collaborate.
    ///
    /// It can be run either for a whole organization, or for a list of them from
    /// a text file with org ids
    /// </summary>
    internal static class FixCollaborateUsagesCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                Arguments arguments = Arguments.Parse(line.ExtraInfo);
                // Null means the arguments could not be used; both usage forms are printed because
                // Parse does not say which mode was meant.
                if (arguments == null)
                {
                    channelPrinter.Print(Arguments.USAGE_FILE);
                    channelPrinter.Print(Arguments.USAGE_SINGLE_ORG);
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                FsDatalayer datalayer = Datalayer.Fs();
                if (datalayer == null)
                {
                    channelPrinter.Print("Catastrophic: No Jet backend");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                FixCollaborateMigratedOrgUsage fixUsage = datalayer.GetFixCollaborateMigratedOrgUsage();
                if (fixUsage == null)
                {
                    channelPrinter.Print("Catastrophic: No FixCollaborateMigratedOrgUsage");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                OrganizationUsageMonitor usageMonitor = OrganizationUsageMonitorService.Get();
                if (usageMonitor == null)
                {
                    channelPrinter.Print("Catastrophic: No OrganizationUsageMonitor");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                // Any mode reaching past this test is File, because Parse returns null for every
                // other value.
                if (arguments.RunMode == Arguments.Mode.Organization)
                {
                    ProcessSingleOrganization(
                        arguments.OrganizationId, arguments.DryRun, usageMonitor,
                        fixUsage, channelPrinter);

                    channelPrinter.WriteCommandResult(0);
                    return;
                }

                ProcessOrganizationsInFile(
                    arguments.File, arguments.DryRun, usageMonitor,
                    fixUsage, channelPrinter);
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, such as a non-numeric --organization value, and from
                // the lookups or processing end here with result 1.
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        static void ProcessSingleOrganization(
            uint orgId,
            bool dryRun,
            OrganizationUsageMonitor usageMonitor,
            FixCollaborateMigratedOrgUsage fixUsage,
            ProcessChannelPrinter channelPrinter)
        {
            // Prints a four-line block and a blank line for each repository in the organization's
            // result.
            FixCollaborateMigratedOrgUsage.OrganizationResult orgResult =
                fixUsage.FixForOrganization(orgId, dryRun, usageMonitor);

            foreach (FixCollaborateMigratedOrgUsage.RepositoryResult repoResult
                in orgResult.Repositories)
            {
                channelPrinter.Print($"-- {repoResult.RepositoryId} --");
                channelPrinter.Print($"  Usage modified: {repoResult.UsageModified}");
                channelPrinter.Print($"  Difference (B): {repoResult.DifferenceInBytes}");
                channelPrinter.Print($"     Description: {repoResult.ResultDescription}");
                channelPrinter.Print(string.Empty);
            }
        }

        static void ProcessOrganizationsInFile(
            string filePath,
            bool dryRun,
            OrganizationUsageMonitor usageMonitor,
            FixCollaborateMigratedOrgUsage fixUsage,
            ProcessChannelPrinter channelPrinter)
        {
            // Null means a malformed line, already reported, so nothing is processed and no report
            // is created; Run still writes result 0.
            List<uint> orgs = ReadOrganizationIds(filePath, channelPrinter);
            if (orgs == null)
                return;

            // Sorting them, so if it's aborted and re-run, it is easier to determine what
            // orgs are left to process...
            orgs.Sort();

            // For /path/to/orgs.txt the report is /path/to/orgs_report.txt; File.Create overwrites
            // an existing report.
            string reportFilePath = GetFilePathWithSuffix(filePath, "_report");
            using (FileStream sr = File.Create(reportFilePath))
            using (StreamWriter sw = new StreamWriter(sr))
            {
                ReportFixUsage.WriteHeaders(sw);
                for(int i = 0; i < orgs.Count; i++)
                {
                    uint orgId = orgs[i];
                    // Progress counts from 1, so with 4 orgs the first line shows 1/4 - 25.0%.
                    string now = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} - Processing org '{orgId}' " +
                        $"({i + 1}/{orgs.Count} - {(i + 1) * 100.0 / orgs.Count:0.0}%";
                    channelPrinter.Print(now);

                    FixCollaborateMigratedOrgUsage.OrganizationResult orgResult =
                        fixUsage.FixForOrganization(orgId, dryRun, usageMonitor);

                    // Each org's rows are written and flushed before the next org starts.
                    ReportFixUsage.WriteOrganizationResult(orgResult, sw);
                }
            }

            channelPrinter.Print("Report file path:");
            channelPrinter.Print($"  {reportFilePath}");
        }

        private static List<uint> ReadOrganizationIds(
            string filePath, ProcessChannelPrinter channelPrinter)
        {
            // Counts every line read, blank ones included, so the reported number matches the
            // file's 1-based line numbers.
            int i = 0;
            List<uint> ids = new List<uint>();

            using (FileStream sr = File.OpenRead(filePath))
            using(StreamReader reader = new StreamReader(sr))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    i++;
                    // Only truly empty lines are skipped; a whitespace-only line trims to empty,
                    // fails TryParse and is reported as malformed.
                    if (string.IsNullOrEmpty(line))
                        continue;

                    uint orgId;
                    if (!uint.TryParse(line.Trim(), out orgId))
                    {
                        channelPrinter.Print($"Malformed line {i}");
                        // The first bad line aborts the whole run, and the ids already read are
                        // discarded.
                        return null;
                    }
                    // Duplicates are kept and, once sorted, are processed one after another.
                    ids.Add(orgId);
                }
            }

            return ids;
        }

        private static string GetFilePathWithSuffix (string originalFilePath, string suffix)
        {
            // Keeps the directory and extension and inserts the suffix before the extension; a
            // path without an extension just gets the suffix appended.
            return Path.Combine(
                Path.GetDirectoryName(originalFilePath),
                Path.GetFileNameWithoutExtension(originalFilePath) +
                    suffix +
                    Path.GetExtension(originalFilePath));
        }

        /// <summary>
        /// Write a file for testing the feature easier.
        /// </summary>
        static class ReportFixUsage
        {
            /// <summary>
            /// WriteHeaders and WriteRepositoryResult write the same five columns in the same
            /// order, joined by this separator.
            /// </summary>
            const char SEPARATOR = ';';

            internal static void WriteHeaders(StreamWriter sw)
            {
                sw.Write("OrgId");
                sw.Write(SEPARATOR);
                sw.Write("RepId");
                sw.Write(SEPARATOR);
                sw.Write("UsageModified");
                sw.Write(SEPARATOR);
                sw.Write("DifferenceInBytes");
                sw.Write(SEPARATOR);
                sw.Write("ResultDescription");
                sw.Write(Environment.NewLine);
            }

            internal static void WriteOrganizationResult(
                FixCollaborateMigratedOrgUsage.OrganizationResult orgResult,
                StreamWriter sw)
            {
                foreach (FixCollaborateMigratedOrgUsage.RepositoryResult repoResult
                    in orgResult.Repositories)
                {
                    WriteRepositoryResult(orgResult.OrganizationId, repoResult, sw);
                }

                // Flushing per organization keeps the report on disk up to the last finished org
                // if the run stops part way.
                sw.Flush();
            }

            static void WriteRepositoryResult(
                uint orgId,
                FixCollaborateMigratedOrgUsage.RepositoryResult repoResult,
                StreamWriter sw)
            {
                // One row per repository, with the org id repeated on each row.
                sw.Write(orgId);
                sw.Write(SEPARATOR);
                sw.Write(repoResult.RepositoryId);
                sw.Write(SEPARATOR);
                sw.Write(repoResult.UsageModified);
                sw.Write(SEPARATOR);
                sw.Write(repoResult.DifferenceInBytes);
                sw.Write(SEPARATOR);
                // The description is the only field wrapped in double quotes.
                sw.Write('"');
                sw.Write(repoResult.ResultDescription);
                sw.Write('"');
                sw.Write(Environment.NewLine);
            }
        }

        /// <summary>
        /// <para>
        /// file path param: --mode File --file /path/to/orgs.txt
        /// </para>
        /// <para>
        /// single org param: --mode Organization --organization 1111
        /// </para>
        /// </summary>
        class Arguments
        {
            /// <summary>
            /// Starts as true, so only an explicit --execute turns the dry run off.
            /// </summary>
            public bool DryRun { get; private set; } = true;
            public enum Mode { Unknown, File, Organization };
            public Mode RunMode { get; private set; }
            public uint OrganizationId { get; private set; }
            public string File { get; private set; }

            public const string USAGE_FILE = "--mode File --file <path> [--execute]";
            public const string USAGE_SINGLE_ORG = "--mode Organization --organization <org_id> [--execute]";

            /// <summary>
            /// Splits on spaces and walks the tokens; an option that takes a value consumes the
            /// next token through ++i, unknown tokens are ignored, and a repeated option overwrites
            /// the earlier value. For --mode Organization --organization 1111 the result is RunMode
            /// Organization, OrganizationId 1111 and DryRun true.
            /// </summary>
            public static Arguments Parse(string line)
            {
                Arguments arguments = new Arguments();

                string[] lines = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for(int i = 0; i < lines.Length; i++)
                {
                    switch (lines[i])
                    {
                        case "--mode":
                            // This Enum.TryParse overload is case-sensitive, so file becomes
                            // Unknown. Numeric text also parses: 2 gives Organization, while 7
                            // gives an undefined value that reaches the final return null.
                            arguments.RunMode = SafeGetArgument(lines, ++i, str => {
                                Mode mode;
                                return Enum.TryParse<Mode>(str, out mode) ? mode : Mode.Unknown;
                            });
                            break;
                        case "--file":
                            arguments.File = SafeGetArgument(lines, ++i, str => str);
                            break;
                        case "--organization":
                            // uint.Parse throws on non-numeric or negative text, and the exception
                            // propagates to Run's catch.
                            arguments.OrganizationId = SafeGetArgument(lines, ++i, str => uint.Parse(str));
                            break;
                        case "--execute":
                            arguments.DryRun = false;
                            break;
                    }
                }

                if (arguments.RunMode == Mode.Unknown)
                    return null;

                if (arguments.RunMode == Mode.File)
                {
                    if (string.IsNullOrEmpty(arguments.File))
                        return null;
                    return arguments;
                }

                if (arguments.RunMode == Mode.Organization)
                {
                    // A --organization flag with no value leaves 0, which is rejected here along
                    // with an explicit 0.
                    if (arguments.OrganizationId == 0)
                        return null;
                    return arguments;
                }

                return null;
            }

            /// <summary>
            /// Returns default(T) when the option is the last token, so a missing value shows up as
            /// Unknown, null or 0 and fails validation in Parse.
            /// </summary>
            static T SafeGetArgument<T>(string[] args, int index, Func<string, T> parse)
            {
                if (index >= args.Length)
                    return default(T);

                return parse(args[index]);
            }
        }
    }
}
