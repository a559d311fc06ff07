/*
 * Schedules retention for every workspace-storage repository in each organization and can
 * optionally produce a CSV report. Schedule parses the flags and walks the organization ids; when
 * organizations are not configured it processes only id 0. ScheduleWorkspacesInOrganization
 * appends one Workspace record per repository to a list shared across organizations. With
 * --preview nothing is scheduled, but records are still collected. After the loop the report goes
 * to the channel, or to a file when one is named after --report.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

using DatalayerFs;
using Codice.CM.Data;
using SecurityManager;

namespace Codice.CM.Server.Shell
{
    internal static class ScheduleWorkspacesRetention
    {
        /// <summary>
        /// Every exit path writes a command result: 1 for bad arguments or any exception, 0
        /// otherwise.
        /// </summary>
        internal static void Schedule(Line line, ProcessChannel channel)
        {
            // Timestamp of the last progress line; TickCount is in milliseconds.
            int timestampPrint = Environment.TickCount;
            ProcessChannelPrinter printer = new(line.Id, line.Command, channel);
            try
            {
                if (!TryParseArguments(line.ExtraInfo, out Arguments arguments))
                {
                    printer.Print("schedule-workspaces-retention [--preview] [--report [<report_file>]]");
                    printer.WriteCommandResult(1);
                    return;
                }

                List<uint> orgsToProcess = Organizations.GetIfConfigured()?.GetAllOrganizationIds()
                    ?? new List<uint> { 0 };

                int processedOrgs = 0;
                List<Workspace> workspaces = new();

                foreach (uint orgId in orgsToProcess)
                {
                    processedOrgs++;
                    // Prints progress at most once every 10 seconds; the count shown is read
                    // before this organization's workspaces are added.
                    if (Environment.TickCount - timestampPrint > 10000)
                    {
                        timestampPrint = Environment.TickCount;
                        printer.Print($"Processing {processedOrgs}/{orgsToProcess.Count} organizations " +
                            $"(found {workspaces.Count} workspaces)");
                    }

                    ScheduleWorkspacesInOrganization(
                        orgId, workspaces, arguments.IsPreviewMode, arguments.PrintReport);
                }

                // This final progress line is always printed, whether or not any periodic one was.
                printer.Print($"Processing {processedOrgs}/{orgsToProcess.Count} organizations " +
                    $"(found {workspaces.Count} workspaces)");

                printer.Print($"OK. Scheduled {workspaces.Count} workspaces");

                if (!arguments.PrintReport)
                {
                    printer.WriteCommandResult(0);
                    return;
                }

                if (arguments.ReportFile == null)
                {
                    PrintReport(workspaces, printer);
                    printer.WriteCommandResult(0);
                    return;
                }

                // The using block flushes and closes the file even if PrintReport throws.
                using (FilePrinter reportPrinter = new(arguments.ReportFile))
                {
                    PrintReport(workspaces, reportPrinter);
                }

                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
                return;
            }
        }

        private static void ScheduleWorkspacesInOrganization(
            uint orgId, List<Workspace> workspaces, bool isPreviewMode, bool isReportNeeded)
        {
            List<RepId> repsInOrg = RepositoryQueryFactory.Get().GetRepIdList(
                orgId, RepositoryType.WorkspaceStorage);
            if (repsInOrg.Count == 0)
            {
                return;
            }

            // Null in preview mode; it is only dereferenced when not previewing.
            IWorkspaceStore wkStore = isPreviewMode ? null : WorkspaceStoreFactory.Get();

            string orgName = null;
            Dictionary<SEID, string> ownerIdToNameMap = null;
            IOwnerQuery ownerQuery = null;
            User orgUser = null;

            if (isReportNeeded)
            {
                // When organizations are not configured the cast yields null and the name becomes
                // empty.
                orgName = ((IGetOrganizationName)Organizations.GetIfConfigured())?.GetOrganizationName(orgId) ?? string.Empty;
                ownerIdToNameMap = new Dictionary<SEID, string>();

                ownerQuery = DataQueryFactory.GetOwnerQuery();
                orgUser = SecurityFactory.GetUser(orgId);
            }

            // Scheduling happens before the record is built, so a failure here aborts the whole
            // command through Schedule's catch.
            foreach (RepId wkRepId in repsInOrg)
            {
                if (!isPreviewMode)
                {
                    wkStore.ScheduleWorkspaceRetention(orgId, wkRepId);
                }

                if (!isReportNeeded)
                {
                    // Without a report, org and owner names are left null because they are never
                    // printed.
                    workspaces.Add(new Workspace(orgId, wkRepId, null, null));
                    continue;
                }

                SEID ownerId = ownerQuery.GetRepositoryOwner(orgId, wkRepId);

                // A null owner gives an empty name; an owner missing from ownerIdToNameMap is
                // resolved through the organization user.
                if (ownerId == null || !ownerIdToNameMap.TryGetValue(ownerId, out string ownerName))
                {
                    ownerName = ownerId != null
                        ? TryGetNameFromSeid(ownerId, orgUser)
                        : string.Empty;
                }

                workspaces.Add(new Workspace(orgId, wkRepId, orgName, ownerName));
            }
        }

        /// <summary>
        /// Writes a header and then one comma-separated row per workspace, in collection order.
        /// </summary>
        private static void PrintReport(List<Workspace> workspaces, IPrinter printer)
        {
            printer.Print("orgId,orgName,repId,repOwner");

            foreach (Workspace wk in workspaces)
            {
                printer.Print($"{wk.OrgId},{wk.OrgName},{wk.WkRepId},{wk.OwnerName}");
            }
        }

        /// <summary>
        /// Falls back to the raw SEID data when name resolution throws for any reason.
        /// </summary>
        private static string TryGetNameFromSeid(SEID seid, User orgUser)
        {
            try
            {
                return orgUser.GetNameFromSeid(seid);
            }
            catch
            {
                return seid.Data;
            }
        }

        /// <summary>
        /// An empty line yields no tokens and succeeds with both flags off. Any unrecognised token
        /// fails the whole parse.
        /// </summary>
        private static bool TryParseArguments(string line, out Arguments arguments)
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool isPreviewMode = false;
            bool printReport = false;
            string reportFile = null;

            for (int i = 0; i < parts.Length; i++)
            {
                switch (parts[i])
                {
                    case "--preview":
                        isPreviewMode = true;
                        break;
                    case "--report":
                        printReport = true;
                        // --report takes the next token as its file whenever one follows, so
                        // "--report --preview" sets the file to "--preview" and leaves preview
                        // off.
                        if (parts.Length != i + 1)
                        {
                            reportFile = parts[++i];
                        }
                        break;
                    default:
                        arguments = default;
                        return false;
                }
            }

            arguments = new Arguments(isPreviewMode, printReport, reportFile);
            return true;
        }

        private struct Arguments
        {
            internal readonly bool IsPreviewMode;
            internal readonly bool PrintReport;
            internal readonly string ReportFile;

            internal Arguments(bool isPreviewMode, bool printReport, string reportFile)
            {
                IsPreviewMode = isPreviewMode;
                PrintReport = printReport;
                ReportFile = reportFile;
            }
        }

        /// <summary>
        /// OrgName and OwnerName are null when no report was requested.
        /// </summary>
        private struct Workspace
        {
            internal readonly uint OrgId;
            internal readonly RepId WkRepId;
            internal readonly string OrgName;
            internal readonly string OwnerName;

            internal Workspace(uint orgId, RepId wkRepId, string orgName, string ownerName)
            {
                OrgId = orgId;
                WkRepId = wkRepId;
                OrgName = orgName;
                OwnerName = ownerName;
            }
        }

        /// <summary>
        /// Sends report lines to a file; Dispose flushes and closes the underlying writer.
        /// </summary>
        private class FilePrinter : IPrinter, IDisposable
        {
            private StreamWriter mTextWriter;

            internal FilePrinter(string file)
            {
                mTextWriter = new StreamWriter(file);
            }

            void IPrinter.Print(string output, params object[] args)
            {
                // The output is used as a composite format string with args.
                mTextWriter.WriteLine(output, args);
            }

            void IDisposable.Dispose()
            {
                mTextWriter.Flush();
                mTextWriter.Close();
            }
        }
    }
}
