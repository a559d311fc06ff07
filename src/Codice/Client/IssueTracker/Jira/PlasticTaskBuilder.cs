/*
 * Turns a Jira issue into a PlasticTask by copying five fields directly, then applying optional
 * field mappings that read values from a RemoteIssue wrapper and write them onto the task through
 * ObjectSolver. A failing mapping is logged and skipped without stopping the rest.
 */
using Codice.Client.IssueTracker.Jira;
using log4net;
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Jira
{
    internal static class PlasticTaskBuilder 
    {
        internal static PlasticTask BuildPlasticTask(
            string key,
            JiraIssue issue,
            List<JiraFieldMapping> fieldMappings)
        {
            PlasticTask task = new PlasticTask()
            {
                Id = key,
                Description = issue.Description,
                Status = issue.Status,
                Title = issue.Summary,
                Owner = issue.Assignee
            };

            // Runs after the direct copies, so a mapping that targets Title, Owner or another
            // copied field can overwrite that value.
            MapTaskFields(
                new RemoteIssue(issue), task, fieldMappings);

            return task;
        }

        static void MapTaskFields(
            RemoteIssue remoteIssue,
            PlasticTask task,
            List<JiraFieldMapping> fieldMappings)
        {
            // A null or empty list leaves only the directly copied fields.
            if (fieldMappings == null || fieldMappings.Count == 0)
                return;

            foreach (JiraFieldMapping map in fieldMappings)
            {
                if (!JiraFieldMapping.IsValid(map))
                    continue;

                // Mappings run in list order, so when two mappings share a target, the later
                // successful one wins.
                try
                {
                    object value = ObjectSolver.GetValue(remoteIssue, map.From);
                    ObjectSolver.SetValue(task, map.To, value);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "Unable to write JIRA field '{0}' into Plastic field '{1}': {2}",
                        map.From, map.To, ex.Message);

                    mLog.DebugFormat("Stack trace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("jiraextension");
    }
}
