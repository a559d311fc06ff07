/*
 * Assembles a MergeActivity for one mergebot from merge reports stored per day: one pass counts
 * reports for each recent day for a graph, another loads the reports and resolves each one's
 * branch to a name through the supplied branch query.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;
using PlasticPipe.Server;
using Codice.CM.Server.Devops;
using Codice.Client.Common;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class MergeActivityRetriever
    {
        internal static MergeActivity GetMergeActivity(
            uint orgId,
            string mergeBotName,
            DateTime now,
            int daysAgoForGraph,
            int daysAgoForMerges,
            IBranchesQuery branchesQuery,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var lastDays = new List<MergeActivity.Day>();

            // Runs oldest day first: daysAgoForGraph 3 gives today-2, today-1, today, each
            // truncated to midnight; 0 or less gives an empty list.
            for (int i = daysAgoForGraph - 1; i >= 0; i--)
            {
                MergeActivity.Day day =
                    GetActivityOfDay(orgId, mergeBotName, now.AddDays(-i).Date);
                lastDays.Add(day);
            }

            var merges = new List<MergeActivity.Merge>();

            // Inclusive bound, so daysAgoForMerges 2 reads three days starting with today; unlike
            // the graph loop, the time of day is kept in the date passed on.
            for (int i = 0; i <= daysAgoForMerges; i++)
            {
                merges.AddRange(
                    GetMergeReportsOfDay(
                        orgId,
                        mergeBotName, now.AddDays(-i), branchesQuery, seid, methodCall));
            }

            return new MergeActivity(lastDays, merges);
        }

        static MergeActivity.Day GetActivityOfDay(
            uint orgId, string mergeBotName, DateTime date)
        {
            string reportsPath =
                MergeReportsStorage.GetFilePath(
                    orgId,
                    mergeBotName,
                    date);

            // Counts every report in the file, including ones the merges list later drops because
            // their branch is not found.
            int length = MergeReportsStorage.Load(reportsPath).Count;

            return new MergeActivity.Day(date, length);
        }

        static List<MergeActivity.Merge> GetMergeReportsOfDay(
            uint orgId,
            string mergeBotName,
            DateTime date,
            IBranchesQuery branchesQuery,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var result = new List<MergeActivity.Merge>();

            string reportsPath =
                MergeReportsStorage.GetFilePath(orgId, mergeBotName, date);

            List<MergeReport> reports = MergeReportsStorage.Load(reportsPath);

            foreach (MergeReport report in reports)
            {
                var repId = RepIdParser.FromString(report.RepositoryId);

                // A missing BranchId becomes 0, and reports for which the query returns no branch
                // are skipped.
                var branchModel = branchesQuery.GetBranch  (repId, report.BranchId.GetValueOrDefault(), seid, methodCall);
                if (branchModel != null) {
                    // A report without a timestamp gets the current UTC time.
                    result.Add(
                    new MergeActivity.Merge(
                        report.Timestamp.HasValue ?
                            report.Timestamp.Value : DateTime.UtcNow,
                        branchModel.Name,
                        report.Properties));
                }
            }

            // Flips each day's reports from file order; since the day loop starts at today, the
            // merges list runs from the most recent day backward.
            result.Reverse();
            return result;
        }
    }
}
