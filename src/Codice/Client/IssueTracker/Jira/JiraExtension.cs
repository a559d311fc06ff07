/*
 * Connects the issue tracker extension interface to a JIRA server: it resolves branch names to
 * task ids, loads and lists tasks, opens them in a browser and records checkins on their issues.
 * Connect must run first, because it builds the JiraHandler and JiraFieldMappingBuilder from the
 * configuration; until then LoadTask returns null and LogCheckinResult does nothing, while
 * GetPendingTasks and MarkTaskAsOpen use the handler with no check. For each task in a checkin,
 * LogCheckinResult first applies any status transition whose keyword appears in the changeset
 * comment. It then renders the changeset as text and either appends it to a custom field or posts
 * it as a comment. The static credential helpers only read configuration values and need no
 * instance.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using log4net;

using Codice.Client.IssueTracker;
using Codice.Utils;

using Codice.CM.Common;

using Codice.Client.Common;

using Newtonsoft.Json;

using System.Text;

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraExtension : IPlasticIssueTrackerExtension
    {
        /// <summary>
        /// Only stores the configuration; nothing contacts the server until Connect. A null
        /// configuration is accepted and leaves the instance unconnected.
        /// </summary>
        internal JiraExtension(
            IssueTrackerConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public void Connect()
        {
            // With no configuration the handler stays null, and the guarded methods treat that as
            // not connected.
            if (mConfiguration == null)
            {
                return;
            }

            mHandler = new JiraHandler(mConfiguration);

            // The builder parses the field mapping lazily, on the first task load, not here.
            mFieldMappingBuilder = new JiraFieldMappingBuilder(mConfiguration);
        }

        public void LogCheckinResult(
            PlasticChangeset changeset,
            List<PlasticTask> tasks)
        {
            if (mHandler == null)
            {
                return;
            }

            if (changeset == null || tasks == null)
            {
                return;
            }

            // Tasks are processed in list order. An exception rethrown by the handler's write
            // calls leaves out the remaining tasks, because nothing here catches it.
            foreach (PlasticTask task in tasks)
            {
                // The transition runs before logging, so a transition that throws stops this task
                // before any log is written for it.
                if (IsCustomTransitionsFieldSet())
                {
                    PerformTaskStatusTransitionIfNeeded(changeset, task);
                }

                LogSingleTaskCheckinResult(changeset, task);
            }
        }

        internal static bool AreUserLdapCredentialsAvailable(
            IssueTrackerConfiguration config)
        {
            // TryParse accepts "true" or "false" in any letter case, and a missing or unparsable
            // value counts as false. The flag and ClientLdapCrendetials availability must both
            // hold.
            if (!bool.TryParse(
                config.GetValue("Use LDAP credentials if available"), out bool useLdap))
            {
                return false;
            }

            return useLdap && ClientLdapCrendetials.AreAvailable();
        }

        public void UpdateLinkedTasksToChangeset(
            PlasticChangeset changeset,
            List<string> tasks)
        {
            // Not implemented in this plugin
        }

        internal static string GetPassword(
            IssueTrackerConfiguration config)
        {
            // When LDAP credentials are enabled and available they take precedence; otherwise the
            // configured Password value goes through CryptoServices.GetDecryptedPassword.
            if (AreUserLdapCredentialsAvailable(config))
            {
                return ClientLdapCrendetials.GetPassword();
            }

            return CryptoServices.GetDecryptedPassword(
                config.GetValue("Password"));
        }

        internal static string GetUser(
            IssueTrackerConfiguration config)
        {
            // Uses the same condition as GetPassword, so a caller that asks for both gets either
            // the LDAP pair or the configured pair.
            if (AreUserLdapCredentialsAvailable(config))
            {
                return ClientLdapCrendetials.GetUser();
            }

            return config.GetValue("User name");
        }

        internal static bool ShouldUseDefaultProxyCredentials(
            IssueTrackerConfiguration config)
        {
            // An unset or unparsable value gives false.
            if (!bool.TryParse(
                config.GetValue("Use default proxy credentials"), out bool useDefaultProxyCredentials))
            {
                return false;
            }

            return useDefaultProxyCredentials;
        }

        public PlasticTask GetTaskForBranch(string fullBranchName)
        {
            string branchPrefix = mConfiguration.GetValue(
                "Branch prefix");

            // The parser is chosen by whether several project keys are configured. Either way the
            // id goes to LoadTask, which returns null for an empty id or a task it cannot load.
            string taskId = JiraConfiguration.IsMultipleProjectKey(mConfiguration)
                ? ExtensionServices.GetProjectIdAndTaskIdFromFullBranchName(fullBranchName, branchPrefix)
                : ExtensionServices.GetTaskIdFromFullBranchName(fullBranchName, branchPrefix);

            return LoadTask(taskId);
        }

        public Dictionary<string, PlasticTask> GetTasksForBranches(
            List<string> fullBranchNames)
        {
            var taskDictionary = new Dictionary<string, PlasticTask>();

            foreach (string fullBranchName in fullBranchNames)
            {
                // Add throws ArgumentException on a repeated branch name. Branches with no
                // loadable task map to null.
                taskDictionary.Add(
                    fullBranchName, GetTaskForBranch(fullBranchName));
            }

            return taskDictionary;
        }

        public string GetExtensionName()
        {
            return "Atlassian JIRA Extension";
        }

        public void OpenTaskExternally(string taskId)
        {
            // A null or empty id opens nothing.
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            OpenTaskInBrowser(taskId);
        }

        public void Disconnect()
        {
        }

        public List<PlasticTask> LoadTasks(List<string> taskIds)
        {
            // Results keep the order of taskIds, with null in place of each task that could not be
            // loaded.
            var tasks = new List<PlasticTask>(capacity: taskIds.Count);

            foreach(string id in taskIds)
            {
                tasks.Add(LoadTask(id));
            }

            return tasks;
        }

        public List<PlasticTask> GetPendingTasks()
        {
            // mHandler is used without a null check, so Connect must have set it first.
            return GetPlasticTasks(mHandler.GetPendingTasks());
        }

        public List<PlasticTask> GetPendingTasks(string assignee)
        {
            return GetPlasticTasks(mHandler.GetPendingTasks(assignee));
        }

        public void MarkTaskAsOpen(string taskId, string assignee)
        {
            // Leading zeros are stripped before the transition, so "0042" is sent as "42", and an
            // id made only of zeros becomes empty.
            mHandler.PerformStartProgressStatusTransition(
                taskId.TrimStart(new char[] { '0' }));
        }

        public bool TestConnection(IssueTrackerConfiguration config)
        {
            // An invalid query limit is reported by throwing, not by returning false. The check
            // sits outside the try block, so that exception reaches the caller.
            if (!JiraConfiguration.TryGetMaxReturnedResultsValue(config, out _))
            {
                throw new Exception(string.Format("Value of '{0}' must be a valid positive number",
                    "Issue query limit"));
            }

            try
            {
                // Uses the configuration passed in rather than mConfiguration, so a connection can
                // be tested before Connect.
                JiraRestClient client = new JiraRestClient(config);

                JiraStatus[] statuses = client.GetStatuses();

                // Success means the server returned at least one status. Any exception is logged
                // and reported as false.
                return statuses != null && statuses.Length > 0;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not get the statuses from the JIRA server: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        void PerformTaskStatusTransitionIfNeeded(
            PlasticChangeset changeset,
            PlasticTask task)
        {
            // The mapping keywords are searched for in the changeset comment. No match, or a null
            // comment, leaves the issue status untouched.
            string targetStatus = GetTargetStatusFromComment(
                changeset.Comment,
                JiraConfiguration.GetCustomStatusTransitionMappings(mConfiguration));

            if (string.IsNullOrEmpty(targetStatus))
            {
                return;
            }

            string taskKey = JiraConfiguration.GetIssueKey(task.Id, mConfiguration);

            mHandler.UpdateTaskStatus(taskKey, targetStatus);
        }

        void LogSingleTaskCheckinResult(
            PlasticChangeset changeset,
            PlasticTask task)
        {
            // A non-empty Custom Field ID sends the log to that field and adds no comment.
            // Otherwise the log becomes a new comment.
            if (IsPlasticSCMFieldIdSet())
            {
                LogSingleTaskCheckinResultToCustomField(changeset, task);
                return;
            }

            LogSingleTaskCheckinResultToComment(changeset, task);
        }

        void LogSingleTaskCheckinResultToCustomField(
            PlasticChangeset changeset, PlasticTask task)
        {
            string taskKey = JiraConfiguration.GetIssueKey(task.Id, mConfiguration);

            // The current field value is needed because the new log is appended to it, not put in
            // its place. A null issue, which GetRemoteIssue also returns on errors, skips logging
            // for this task.
            JiraIssue taskAndStatus = mHandler.GetRemoteIssue(taskKey);

            if (taskAndStatus == null)
            {
                return;
            }

            // Example: a field holding "A" becomes "A", two newlines, then the new log. A null
            // field value concatenates as empty, so the result then starts with the two newlines.
            string checkinLog = GetCheckinLogString(
                taskAndStatus.GetCustomField(
                    GetPlasticSCMFieldId()),
                    changeset);

            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add(
                GetPlasticSCMFieldId(),
                checkinLog);

            // Writes back under the key reported by the server, not the locally built taskKey.
            mHandler.UpdateTask(taskAndStatus.Key, values);
        }

        void LogSingleTaskCheckinResultToComment(
            PlasticChangeset changeset, PlasticTask task)
        {
            string taskKey = JiraConfiguration.GetIssueKey(task.Id, mConfiguration);

            string checkinLog = GetPlainTextLog(changeset);

            // Longer logs are cut to the first MAX_COMMENT_LENGTH characters, which can split a
            // row of the item list.
            if (checkinLog.Length > MAX_COMMENT_LENGTH)
            {
                checkinLog = checkinLog.Substring(0, MAX_COMMENT_LENGTH);
            }

            mHandler.AddComment(taskKey, checkinLog);
        }

        PlasticTask LoadTask(string id)
        {
            // Returns null before Connect and for empty ids. Every failure in this method also
            // yields null rather than an exception.
            if (mHandler == null || string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                string taskKey = JiraConfiguration.GetIssueKey(id, mConfiguration);

                JiraIssue issue = mHandler.GetTaskByKey(taskKey);

                if (issue == null)
                {
                    mLog.InfoFormat("Task '{0}' not found in JIRA", taskKey);
                    return null;
                }

                // The builder parses the field mapping list once and reuses it for every task.
                return PlasticTaskBuilder.BuildPlasticTask(
                    taskKey,
                    issue,
                    mFieldMappingBuilder.GetFieldsMapping());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error loading task {0}: {1}",
                    id, ex.Message);
                return null;
            }
        }

        void OpenTaskInBrowser(string taskId)
        {
            if (mConfiguration == null)
            {
                return;
            }

            // Host, Task URL and the id are joined with no separator added. With Task URL
            // "/browse/" and id "ABC-1", the result ends in "/browse/ABC-1".
            string url = string.Format("{0}{1}{2}",
                mConfiguration.GetValue("Host"),
                mConfiguration.GetValue("Task URL"),
                taskId);

            mLog.Debug("OpenTask: " + url);

            // UseShellExecute hands the URL to the operating system, which opens it with its
            // registered handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        string GetCheckinLogString(string current, PlasticChangeset plasticChangeset)
        {
            return current + Environment.NewLine + Environment.NewLine + GetPlainTextLog(plasticChangeset);
        }

        string GetPlainTextLog(PlasticChangeset plasticChangeset)
        {
            if (plasticChangeset == null)
            {
                return string.Empty;
            }

            // Returns an empty string for a null changeset or for one with no items, even if it
            // has children.
            if (plasticChangeset.Items == null || plasticChangeset.Items.Length == 0)
            {
                return string.Empty;
            }

            mLog.DebugFormat("Logging changeset {0} with {1} items in plain text",
                plasticChangeset.Id, plasticChangeset.Items.Length);

            // Each field is converted to a string, with null replaced by empty. RepositoryServer
            // is passed unchanged to GetDiffChangesetURL.
            string changesetDate = plasticChangeset.Date.ToString();
            string id = plasticChangeset.Id.ToString();
            string guid = plasticChangeset.Guid.ToString();
            string repository = plasticChangeset.Repository != null ? plasticChangeset.Repository : string.Empty;
            string repositoryServer = plasticChangeset.RepositoryServer != null ? plasticChangeset.RepositoryServer : string.Empty;
            string owner = plasticChangeset.Owner != null ? plasticChangeset.Owner : string.Empty;
            string diffUrl = GetDiffChangesetURL(id, repository, plasticChangeset.RepositoryServer);
            string branch = plasticChangeset.Branch != null ? plasticChangeset.Branch : string.Empty;
            string comment = plasticChangeset.Comment != null ? plasticChangeset.Comment : string.Empty;

            var stringBuilder = new StringBuilder();
            AddModifiedItems(plasticChangeset, stringBuilder);

            // The argument order is fixed: {0} date, {1} id, {2} repository, {3} server, {4}
            // owner, {5} diff URL, {6} branch, {7} comment, {8} item list, {9} guid. A format from
            // the server may use any of them.
            return string.Format(GetFormatData(),
                changesetDate, id, repository, repositoryServer, owner, diffUrl, branch, comment, stringBuilder.ToString(), guid);
        }

        string GetFormatData()
        {
            // The format comes from the server through the handler. A null or empty answer falls
            // back to DEFAULT_FORMAT_DATA.
            string result = mHandler.GetFormatData();

            if (string.IsNullOrEmpty(result))
            {
                result = DEFAULT_FORMAT_DATA;
            }

            return result;
        }

        void AddModifiedItems(
            PlasticChangeset changeset,
            StringBuilder data)
        {
            // Each changeset adds a header line, then one row per item. Children follow their
            // parent recursively, depth first, all at the same indent.
            data.Append(
                string.Format("{0}Changeset {1}@{2}\r\n", INDENT, changeset.Id, changeset.Repository));

            foreach (PlasticItem item in changeset.Items)
            {
                data.AppendFormat(ITEM_ROW, item.Status, item.Name, item.ExtendedInfo);
            }

            foreach (PlasticChangeset child in changeset.Children)
            {
                AddModifiedItems(child, data);
            }
        }

        string GetDiffChangesetURL(
            string changeset, string repository, string server)
        {
            // Builds a new client from mConfiguration on every call instead of using mHandler.
            JiraRestClient client = new JiraRestClient(mConfiguration);

            string link = client.GetDiffChangesetURL();

            if (string.IsNullOrEmpty(link))
            {
                return string.Empty;
            }

            // Example: the template "$server$/$repository$/$changeset$" with server "srv",
            // repository "code" and changeset "42" becomes "srv/code/42". Every occurrence of each
            // placeholder is replaced.
            link = link.Replace(REPOSITORY_VAR, repository);
            link = link.Replace(CHANGESET_VAR, changeset);
            link = link.Replace(SERVER_VAR, server);

            return link;
        }

        string GetPlasticSCMFieldId()
        {
            string configFieldId = mConfiguration.GetValue(
                "Custom Field ID");

            // The prefix check ignores case. "10000" becomes "customfield_10000", while
            // "customfield_10000" and "CustomField_10000" are kept as given.
            if (!configFieldId.ToLower().StartsWith(JiraConstants.CUSTOM_FIELD_SHORT_PREFIX))
            {
                configFieldId = JiraConstants.CUSTOM_FIELD_PREFIX + configFieldId;
            }

            return configFieldId;
        }

        bool IsCustomTransitionsFieldSet()
        {
            // Only checks that the setting is non-empty; JiraConfiguration reads the mappings
            // themselves.
            return !string.IsNullOrEmpty(
                mConfiguration.GetValue("Status transitions"));
        }

        bool IsPlasticSCMFieldIdSet()
        {
            return !string.IsNullOrEmpty(
                mConfiguration.GetValue("Custom Field ID"));
        }

        List<PlasticTask> GetPlasticTasks(JiraIssue[] jiraIssues)
        {
            // A null result from the server gives an empty list.
            if (jiraIssues == null)
            {
                return new List<PlasticTask>(0);
            }

            List<PlasticTask> plasticTasks = new List<PlasticTask>(jiraIssues.Length);

            string projectPrefix = JiraConfiguration.GetProjectPrefix(mConfiguration);

            foreach (JiraIssue jiraIssue in jiraIssues)
            {
                // Id is the key with its first projectPrefix.Length characters removed, so a
                // four-character prefix turns "ABC-12" into "12".
                plasticTasks.Add(new PlasticTask
                {
                    Id = jiraIssue.Key.Substring(projectPrefix.Length),
                    Title = jiraIssue.Summary,
                    Description = jiraIssue.Description,
                    Owner = jiraIssue.Assignee
                });
            }

            return plasticTasks;
        }

        static string GetTargetStatusFromComment(
            string csetComment, Dictionary<string, string> statusTransitionMappings)
        {
            if (csetComment == null)
            {
                return string.Empty;
            }

            // The first mapping whose key occurs in the comment wins, using a case-sensitive
            // ordinal search. When several keys match, the result depends on the dictionary's
            // enumeration order. Example: a mapping from "fixed" to "Done" turns the comment
            // "fixed crash" into "Done".
            foreach(KeyValuePair<string, string> pair in statusTransitionMappings)
            {
                if (csetComment.Contains(pair.Key))
                {
                    return pair.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null when the extension was constructed with a null configuration.
        /// </summary>
        IssueTrackerConfiguration mConfiguration;
        /// <summary>
        /// This and mHandler stay null until Connect runs with a configuration.
        /// </summary>
        JiraFieldMappingBuilder mFieldMappingBuilder;
        JiraHandler mHandler;

        static readonly ILog mLog = LogManager.GetLogger("jiraextension");

        /// <summary>
        /// Placeholders replaced in the diff URL template that the server supplies.
        /// </summary>
        const string REPOSITORY_VAR = "$repository$";
        const string CHANGESET_VAR = "$changeset$";
        const string SERVER_VAR = "$server$";

        /// <summary>
        /// Fallback log layout. It uses every format argument except {5}, the diff URL.
        /// </summary>
        const string DEFAULT_FORMAT_DATA = "Date: {0}\r\nChangeset {1}@{2}@{3} by {4}\r\nChangeset guid: {9}\r\nBranch: {6}\r\nComments: {7}\r\nItems:\r\n{8}";
        const string INDENT = "  ";
        /// <summary>
        /// One row per item: status, name and extended info, indented by two spaces.
        /// </summary>
        const string ITEM_ROW = "  {0} {1} {2}\r\n";
        /// <summary>
        /// Upper bound, in characters, on comment text before it is sent.
        /// </summary>
        const int MAX_COMMENT_LENGTH = 32767;
    }
}
