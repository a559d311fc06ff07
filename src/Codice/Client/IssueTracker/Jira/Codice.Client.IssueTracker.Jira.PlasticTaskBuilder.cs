/*
 * Builds a PlasticTask from a Jira issue. The task's id comes from the given key, and the
 * description, status, title (from the summary) and owner (from the assignee) are copied directly
 * from the issue. Each valid field mapping is then applied in list order: it reads a value from a
 * wrapper around the issue by its From path and writes it to the task by its To path. A mapping
 * that throws is logged and skipped.
 */
using System.Collections.Generic;

using log4net;

namespace Codice.Client.IssueTracker.Jira
{
    internal static class PlasticTaskBuilder
    {
        internal static PlasticTask BuildPlasticTask(
            string key, JiraIssue issue, List<JiraFieldMapping> fieldMappings)
        {
            PlasticTask result = new PlasticTask()
            {
                Id = key,
                Description = issue.Description,
                Status = issue.Status,
                Title = issue.Summary,
                Owner = issue.Assignee
            };

            // The From paths of the mappings are resolved against this RemoteIssue wrapper, not
            // against the JiraIssue itself.
            MapTaskFields(
                new RemoteIssue(issue),
                result,
                fieldMappings);

            return result;
        }

        static void MapTaskFields(
            RemoteIssue remoteIssue,
            PlasticTask task,
            List<JiraFieldMapping> fieldMappings)
        {
            // With a null or empty list, the task keeps only the directly copied fields.
            if (fieldMappings == null || fieldMappings.Count == 0)
                return;

            foreach (JiraFieldMapping fieldMapping in fieldMappings)
            {
                // Invalid mappings are skipped without any log entry.
                if (!JiraFieldMapping.IsValid(fieldMapping))
                    continue;

                // Exceptions are caught for each mapping separately, so one bad path does not stop
                // the rest. The warning carries only the message, and the stack trace is logged at
                // debug level.
                try
                {
                    object propertyValue = ObjectSolver.GetValue(
                        remoteIssue,
                        fieldMapping.From);

                    ObjectSolver.SetValue(
                        task,
                        fieldMapping.To,
                        propertyValue);
                }
                catch (System.Exception ex)
                {
                    mLog.WarnFormat(
                        "Unable to write JIRA field '{0}' into Plastic field '{1}': {2}",
                        fieldMapping.From,
                        fieldMapping.To,
                        ex.Message);
                    mLog.DebugFormat(
                        "Stack trace:{0}{1}",
                        System.Environment.NewLine,
                        ex.StackTrace);
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("jiraextension");
    }
}
