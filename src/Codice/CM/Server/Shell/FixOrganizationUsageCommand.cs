/*
 * Checks how much storage each repository's confirmed blobs take against the size recorded for it,
 * and prints both sizes and their difference over the process channel. Run parses the extra info
 * into Arguments, makes sure the Jet datalayer and the usage monitor are available, then calls
 * either FixForOrganization or FixForRepository. FixForOrganization asks the datalayer for
 * candidate repositories and calls FixForRepository for each with a 1-based index. Each repository
 * gets its own ShellCleanupProgress, which the datalayer fixer calls back as it counts confirmed
 * and orphan blobs, and changes are applied only when --execute was given.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

using DatalayerFs;
using DatalayerFs.Cloud;
using Codice.CM.Common;

using CmdArgs = Codice.CM.Server.WatchDog.ProcessChannel.Line;

using ILog = Codice.LogWrapper.ILog;
using LogManager = Codice.LogWrapper.LogManager;

namespace Codice.CM.Server.Shell
{
    internal static class FixOrganizationUsageCommand
    {
        /// <summary>
        /// The finally block always writes exactly one result. Every early return sets success
        /// first, so an invalid argument or a missing backend produces result 1.
        /// </summary>
        internal static void Run(CmdArgs line, ProcessChannel channel)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            bool success = true;

            try
            {
                // Parse returns null for every malformed input, such as an empty line, more than
                // three words or a non-numeric organization id, and the usage text is printed.
                Arguments args = Arguments.Parse(line.ExtraInfo);
                if (args == null)
                {
                    success = false;

                    printer.Print(Arguments.USAGE);
                    return;
                }

                FsDatalayer fsDatalayer = Codice.CM.Data.Datalayer.Fs();
                if (fsDatalayer == null)
                {
                    success = false;

                    printer.Print("Catastrophic: No Jet backend");
                    return;
                }

                OrganizationUsageMonitor monitor = OrganizationUsageMonitorService.Get();
                if (monitor == null)
                {
                    success = false;

                    printer.Print("Catastrophic: No OrganizationUsageMonitor");
                    return;
                }

                // The fixer is fetched once and shared by every repository processed in this run.
                DatalayerFs.Cloud.FixOrganizationUsage fixOrganization = fsDatalayer.GetFixOrganizationUsage();

                // RepId.Invalid marks "no repository given", which fixes every candidate
                // repository of the organization. Otherwise only that single repository is fixed,
                // shown as 1/1.
                success = args.RepositoryId.Equals(RepId.Invalid)
                    ? FixForOrganization(
                        args.OrganizationId, args.DryRun, fixOrganization, monitor, printer)
                    : FixForRepository(
                        args.OrganizationId, args.RepositoryId, 1, 1, args.DryRun,
                        fixOrganization, monitor, printer);
            }
            catch (Exception ex)
            {
                // The return inside catch still runs the finally block, so an exception thrown
                // while parsing or fixing prints its message and then produces result 1.
                success = false;
                printer.Print("Error: " + ex.Message);
                return;
            }
            finally
            {
                printer.WriteCommandResult(success ? 0 : 1);
            }
        }

        static bool FixForOrganization(
            uint orgId,
            bool dryRun,
            DatalayerFs.Cloud.FixOrganizationUsage fixOrganization,
            OrganizationUsageMonitor usageMonitor,
            ProcessChannelPrinter printer)
        {
            // A null list would throw on Count, and that exception reaches the catch in Run.
            List<RepId> repositories = fixOrganization.GetRepositoryCandidates(orgId);
            if (repositories.Count == 0)
            {
                printer.Print($"No repositories found for orgId: {orgId}");
                // An organization with no candidate repositories still counts as success.
                return true; // Not actually an error
            }

            // The index printed is 1-based, so three candidates print 1/3, 2/3 and 3/3.
            for (int i = 0; i < repositories.Count; i++)
            {
                RepId repId = repositories[i];

                // Stops at the first repository that returns no result. The remaining repositories
                // are not processed.
                if (!FixForRepository(
                    orgId, repId, i + 1, repositories.Count,
                    dryRun, fixOrganization, usageMonitor, printer))
                {
                    return false;
                }
            }

            return true;
        }

        static bool FixForRepository(
            uint orgId,
            RepId repId,
            int repositoryIndex,
            int repositoryCount,
            bool dryRun,
            DatalayerFs.Cloud.FixOrganizationUsage fixUsage,
            OrganizationUsageMonitor usageMonitor,
            ProcessChannelPrinter printer)
        {
            printer.Print(
                "Fixing repository usage {0}/{1} for orgId: {2}, repId: {3}, dryRun: {4}",
                repositoryIndex, repositoryCount, orgId, repId, dryRun);

            // A new progress object per repository, so the blob counters restart at zero for each
            // one.
            ShellCleanupProgress progress = new(repId, printer);

            DatalayerFs.Cloud.FixOrganizationUsage.RepositoryResult result =
                fixUsage.FixForRepository(
                    orgId, repId, dryRun, usageMonitor, progress);

            // On a null result the final progress line and the size report are skipped.
            if (result == null)
            {
                printer.Print("The repository does not exist or is not valid.");
                return false;
            }
            // Prints the final counts; when the total is a multiple of 1000 the same line was
            // already printed by the callback, so 2000 blobs print at 1000, at 2000 and again at
            // 2000.
            progress.PrintProgress();

            printer.Print($"OrgId: {orgId}, RepId: {repId} usage examined:");
            printer.Print($"- Confirmed blobs size: {result.ConfirmedDataSize} bytes");
            printer.Print($"- Stored size: {result.StoredDataSize} bytes");
            // Both sizes are converted to long before subtracting, so the delta can be negative
            // when the stored size exceeds the confirmed size.
            printer.Print($"- Size delta: {(long)result.ConfirmedDataSize - (long)result.StoredDataSize} bytes");

            // A dry run returns before UsageModified is read, so it always counts as success once
            // a result exists.
            if (dryRun)
            {
                printer.Print($"  This was a dry run. **No changes were made**.");
                return true;
            }

            if (!result.UsageModified)
            {
                printer.Print($"  No changes were needed for this repository.");
                return true;
            }

            printer.Print($"  Changes applied successfully!");
            return true;
        }

        /// <summary>
        /// The interface methods are implemented explicitly, so the fixer can reach them only
        /// through an ICleanupOrphanProgress reference, while Run uses the internal PrintProgress
        /// directly.
        /// </summary>
        class ShellCleanupProgress : ICleanupOrphanProgress
        {
            void ICleanupOrphanProgress.IncrementConfirmedBlobs()
            {
                mConfirmedBlobs++;
                PrintProgressForBlockIfNecessary();
            }

            void ICleanupOrphanProgress.IncrementOrphanBlobs()
            {
                mOrphanBlobs++;
                PrintProgressForBlockIfNecessary();
            }

            void PrintProgressForBlockIfNecessary()
            {
                // Prints every 1000 blobs examined, whether they are confirmed or orphan. At the
                // end, Run calls PrintProgress once more to show the final counts.
                if ((mConfirmedBlobs + mOrphanBlobs) % 1000 == 0)
                {
                    PrintProgress();
                }
            }

            /// <summary>
            /// The total is the sum of both counters, so 1200 confirmed and 300 orphan blobs print
            /// as 1500 blobs examined.
            /// </summary>
            internal void PrintProgress()
            {
                mPrinter.Print(
                    "Processing RepId {0}: {1} blobs examined ({2} confirmed, {3} orphan)...",
                    mRepId, mConfirmedBlobs + mOrphanBlobs, mConfirmedBlobs, mOrphanBlobs);
            }

            internal ShellCleanupProgress(RepId repId, ProcessChannelPrinter printer)
            {
                mRepId = repId;
                mPrinter = printer;
            }

            long mConfirmedBlobs;
            long mOrphanBlobs;
            readonly RepId mRepId;
            readonly ProcessChannelPrinter mPrinter;
        }

        /// <summary>
        /// The init-only properties can be set only in object initializers, so the values Parse
        /// builds cannot change afterwards.
        /// </summary>
        class Arguments
        {
            internal uint OrganizationId { get; init; }
            internal RepId RepositoryId { get; init; }
            internal bool DryRun { get; init; }

            internal const string USAGE = "fixorganizationusage <org_id> [repId] [--execute]";

            /// <summary>
            /// Accepted forms: "&lt;org&gt;", "&lt;org&gt; --execute", "&lt;org&gt; &lt;repId&gt;"
            /// and "&lt;org&gt; &lt;repId&gt; --execute". Without --execute in its expected
            /// position the run is a dry run. Arguments are split on spaces only, so tabs are not
            /// separators.
            /// </summary>
            internal static Arguments Parse(string line)
            {
                // A line made only of spaces passes this check but splits into zero entries and is
                // then rejected by the length check.
                if (string.IsNullOrEmpty(line))
                {
                    return null;
                }

                string[] args = line.Split(new char[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries);

                if (args.Length < 1 || args.Length > 3)
                {
                    return null;
                }

                // Text such as "-1" or a value above uint.MaxValue fails TryParse, so the line is
                // rejected.
                if (!uint.TryParse(args[0], out uint organizationId))
                {
                    return null;
                }

                // RepId.Invalid remains the repository id on every path where no repId is given.
                RepId repId = RepId.Invalid;
                if (args.Length == 1)
                {
                    return new Arguments
                    {
                        OrganizationId = organizationId,
                        RepositoryId = repId,
                        DryRun = true
                    };
                }

                // When --execute is the second argument, the whole organization is fixed for real,
                // and any third argument is ignored.
                if (args[1] == "--execute")
                {
                    return new Arguments
                    {
                        OrganizationId = organizationId,
                        RepositoryId = repId,
                        DryRun = false
                    };
                }

                // A second word that is neither --execute nor a valid repId, such as "--dry",
                // rejects the whole line.
                if (!RepIdParser.TryParse(args[1], out repId))
                {
                    return null;
                }

                // DryRun is false only with exactly three words and --execute last; "5 12
                // --Execute" and "5 12 foo" both stay dry runs, since the comparison is
                // case-sensitive and an unknown third word is not an error.
                return new Arguments
                {
                    OrganizationId = organizationId,
                    RepositoryId = repId,
                    DryRun = args.Length != 3 || args[2] != "--execute"
                };
            }
        }
    }
}
