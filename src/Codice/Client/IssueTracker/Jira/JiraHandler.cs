/*
 * Wraps a JiraRestClient with logging and a fixed error policy. Reads of a single issue log any
 * failure and return null, so callers cannot tell a missing issue from an unreachable one. Writes
 * (comments, field updates and status transitions) log and rethrow, so the failure reaches
 * JiraExtension and its caller. The remaining pass-through methods add no handling and let client
 * exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using log4net;

using Codice.Client.IssueTracker.Jira;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    internal class JiraHandler
    {
        public JiraHandler(IssueTrackerConfiguration config)
        {
            // One client per handler, created from the configuration at construction and reused
            // for every call.
            mClient = new JiraRestClient(config);
        }

        public JiraIssue GetTaskByKey(string key)
        {
            try
            {
                mLog.DebugFormat("Retrieving (do-id) issue '{0}'", key);

                // GetRemoteIssue already turns client errors into null, so a null here covers both
                // a missing issue and a failed request.
                JiraIssue issue = GetRemoteIssue(key);

                if (issue == null)
                {
                    mLog.WarnFormat("Issue '{0}' not found.", key);
                    return null;
                }

                return issue;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("JIRAExtension: {0}", ex.Message);
                mLog.DebugFormat("JIRAEXtension: stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public JiraIssue GetRemoteIssue(string key)
        {
            try
            {
                mLog.DebugFormat("Retrieving (do-rem) issue '{0}'", key);

                return mClient.GetJiraIssue(key);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("JIRAExtension: {0}", ex.Message);
                mLog.DebugFormat("JIRAEXtension: stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public void AddComment(string key, string comment)
        {
            try
            {
                mLog.DebugFormat("Adding comment for issue '{0}'", key);

                mClient.AddComment(key, comment);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("JIRAExtension: {0}", ex.Message);
                mLog.DebugFormat("JIRAEXtension: stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                // throw; rethrows after logging, so the caller sees the original exception with
                // its stack trace. UpdateTask and UpdateTaskStatus do the same.
                throw;
            }
        }

        public void UpdateTask(string key, Dictionary<string, object> values)
        {
            try
            {
                mLog.DebugFormat("Updating values for issue '{0}'", key);

                mClient.UpdateIssue(key, values);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("JIRAExtension: {0}", ex.Message);
                mLog.DebugFormat("JIRAEXtension: stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                throw;
            }
        }

        public void UpdateTaskStatus(string key, string targetStatus)
        {
            try
            {
                mLog.DebugFormat("Updating issue '{0}' status to '{1}'", key, targetStatus);

                mClient.PerformStatusTransition(key, targetStatus);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("JIRAExtension: {0}", ex.Message);
                mLog.DebugFormat("JIRAEXtension: stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// No try/catch here, and none in JiraExtension.GetPendingTasks, so client exceptions go on
        /// to the extension's caller.
        /// </summary>
        internal JiraIssue[] GetPendingTasks()
        {
            return mClient.GetPendingTasks();
        }

        internal JiraIssue[] GetPendingTasks(string assignee)
        {
            return mClient.GetPendingTasks(assignee);
        }

        internal void PerformStartProgressStatusTransition(string taskId)
        {
            mClient.PerformStartProgressStatusTransition(taskId);
        }

        internal string GetDiffChangesetURL()
        {
            return mClient.GetDiffChangesetURL();
        }

        internal string GetFormatData()
        {
            return mClient.GetFormatData();
        }

        internal JiraStatus[] GetStatuses()
        {
            return mClient.GetStatuses();
        }

        readonly JiraRestClient mClient;

        static readonly ILog mLog = LogManager.GetLogger("jiraextension");
    }
}
