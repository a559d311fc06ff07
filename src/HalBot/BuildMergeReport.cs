/*
 * Creates a merge report stamped with the current UTC time for a repository and branch, then
 * appends typed entries to its property list: the issue link, build time, build outcome and
 * unexpected errors. Each helper fixes the entry type and formats its text, then hands it to one
 * shared Add that fills Type, Text, Link and Value.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Devops;

namespace HalBot
{
    /// <summary>
    /// Fills the merge report a mergebot files for each branch or release it processes.
    /// </summary>
    internal static class BuildMergeReport
    {
        internal static MergeReport Build(string repositoryId, int branchId)
        {
            MergeReport result = new MergeReport();
            result.Timestamp = DateTime.UtcNow;
            result.RepositoryId = repositoryId;
            result.BranchId = branchId;
            result.Properties = new List<MergeReport.Entry>();
            return result;
        }

        internal static void AddIssuePropertyForTask(
            MergeReport mergeReport, string taskTitle, string taskUrl)
        {
            Add(mergeReport, "issueLink", taskTitle, taskUrl, null);
        }

        internal static void AddIssuePropertyForRelease(
            MergeReport mergeReport, string buildNumber, string buildName, string releaseUrl)
        {
            // For build number 11.0.16.8124 and name build-3 the link text reads "Release
            // 11.0.16.8124 (build-3)".
            Add(mergeReport, "issueLink",
                string.Format("Release {0} ({1})", buildNumber, buildName), releaseUrl, null);
        }

        internal static void AddBuildTimeProperty(MergeReport mergeReport, int buildTimeMs)
        {
            // Only Value is set, written with the invariant culture so 1500 ms becomes "1500"
            // whatever the machine's locale.
            Add(mergeReport, "buildTime", null, null,
                buildTimeMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        internal static void AddSucceededBuildProperty(MergeReport mergeReport, string planName)
        {
            Add(mergeReport, "buildOk", string.Format("Plan {0} succeeded", planName), null, null);
        }

        internal static void AddFailedBuildProperty(
            MergeReport mergeReport, string planName, string explanation)
        {
            // The explanation goes in Value, apart from the text naming the plan.
            Add(mergeReport, "buildFailed",
                string.Format("Plan {0} failed", planName), null, explanation);
        }

        internal static void SetUnexpectedExceptionProperty(
            MergeReport mergeReport, string branchName, string message)
        {
            Add(mergeReport, "exception",
                string.Format("Unexpected error processing {0}", branchName), null, message);
        }

        static void Add(
            MergeReport mergeReport, string type, string text, string link, string value)
        {
            // A null report is ignored, so callers may pass one they didn't create; a null
            // property list is replaced before adding.
            if (mergeReport == null)
                return;

            if (mergeReport.Properties == null)
                mergeReport.Properties = new List<MergeReport.Entry>();

            mergeReport.Properties.Add(new MergeReport.Entry
            {
                Type = type,
                Text = text,
                Link = link,
                Value = value
            });
        }
    }
}
