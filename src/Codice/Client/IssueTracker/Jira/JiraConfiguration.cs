/*
 * Holds the Jira setting key names and defaults, plus helpers that read the query limit, the
 * project prefix, issue keys and custom status transitions from an IssueTrackerConfiguration. The
 * special project key MULTIPLE_PROJECTS means there is no single project, so it yields no prefix.
 */
using System.Collections.Generic;

using log4net;

namespace Codice.Client.IssueTracker.Jira
{
    internal static class JiraConfiguration
    {
        internal const int DEFAULT_MAX_RETURNED_TASKS_VALUE = 50;
        internal const string DEFAULT_RESOLVED_STATUS = "Done";

        internal const string HOST_KEY = "Host";
        internal const string MULTIPLE_PROJECTS_KEY = "MULTIPLE_PROJECTS";
        internal const string BRANCH_PREFIX_KEY = "Branch prefix";
        internal const string USER_KEY = "User name";
        internal const string PASSWORD_KEY = "Password";
        internal const string PROJECT_KEY_KEY = "Project Key";
        internal const string CUSTOM_FIELD_ID_KEY = "Custom Field ID";
        internal const string USE_LDAP_KEY = "Use LDAP credentials if available";
        internal const string MAX_RETURNED_RESULTS_KEY = "Issue query limit";
        internal const string ISSUE_TYPES_KEY = "Issue types";
        internal const string RESOLVED_STATUSES_KEY = "Resolved issue states";
        internal const string FIELDS_MAPPING_KEY = "Fields mapping";
        internal const string REST_URL_KEY = "REST URL";
        internal const string TASK_URL_KEY = "Task URL";
        internal const string CUSTOM_TRANSITIONS = "Status transitions";
        internal const string USE_DEFAULT_PROXY_CREDENTIALS_KEY = "Use default proxy credentials";

        const char KEY_SEPARATOR = '-';
        const int VALUE_NOT_FOUND = -1;
        const char ENTRY_SEPARATOR = '|';
        const char KEY_VALUE_SEPARATOR = '-';

        /// <summary>
        /// Returns false for a missing, non-numeric or negative value. The out value is -1 when the
        /// setting is missing and 0 after a failed parse. A negative value stays as parsed, so "-5"
        /// returns false with -5.
        /// </summary>
        internal static bool TryGetMaxReturnedResultsValue(
            IssueTrackerConfiguration config, out int maxReturnedResults)
        {
            maxReturnedResults = -1;

            string maxReturnedResultsStr = config.GetValue(MAX_RETURNED_RESULTS_KEY);
            if (string.IsNullOrEmpty(maxReturnedResultsStr))
                return false;

            return int.TryParse(maxReturnedResultsStr, out maxReturnedResults)
                && maxReturnedResults >= 0;
        }

        internal static string GetProjectPrefix(IssueTrackerConfiguration configuration)
        {
            string projectKey = configuration.GetValue(PROJECT_KEY_KEY);

            if (string.IsNullOrEmpty(projectKey) ||
                projectKey == MULTIPLE_PROJECTS_KEY)
            {
                return string.Empty;
            }

            // A project key of PRJ gives the prefix PRJ-.
            return projectKey + "-";
        }

        /// <summary>
        /// A number that already contains a dash is treated as a full key. Otherwise the configured
        /// project key is put in front and leading zeros are removed, so key PRJ with number " 0042
        /// " gives PRJ-42. An all-zero number leaves nothing after the dash.
        /// </summary>
        internal static string GetIssueKey(string issueNumber, IssueTrackerConfiguration config)
        {
            if (issueNumber == null)
                return null;

            if (issueNumber.IndexOf(KEY_SEPARATOR) != VALUE_NOT_FOUND)
                return GetKeyWithoutTrailingZeroes(issueNumber);

            return string.Format("{0}-{1}", config.GetValue(PROJECT_KEY_KEY),
                issueNumber.Trim().TrimStart(new char[] { '0' }));
        }

        /// <summary>
        /// Empty pieces are dropped at both levels, so a--b still maps a to b. An entry that does
        /// not split into exactly two parts, such as a status name containing a dash, is logged and
        /// skipped. A repeated source status makes Dictionary.Add throw.
        /// </summary>
        internal static Dictionary<string, string> GetCustomStatusTransitionMappings(
            IssueTrackerConfiguration config)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Format: x-y|a-b|c-d
            string values = config.GetValue(CUSTOM_TRANSITIONS);

            if (!string.IsNullOrEmpty(values))
            {
                foreach (string pair in
                    values.Split(new char[] { ENTRY_SEPARATOR },
                            System.StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] mapping = pair.Split(
                            new char[] { KEY_VALUE_SEPARATOR },
                            System.StringSplitOptions.RemoveEmptyEntries);

                    if (mapping.Length != 2)
                    {
                        mLog.WarnFormat("Malformed entry in {0}", CUSTOM_TRANSITIONS);
                        continue;
                    }

                    result.Add(mapping[0], mapping[1]);
                }
            }

            return result;
        }

        internal static bool IsMultipleProjectKey(IssueTrackerConfiguration config)
        {
            return config.GetValue(PROJECT_KEY_KEY) == MULTIPLE_PROJECTS_KEY;
        }

        /// <summary>
        /// Only keys with exactly one dash are changed, so PRJ-007 gives PRJ-7 while A-B-1 is
        /// returned unchanged.
        /// </summary>
        private static string GetKeyWithoutTrailingZeroes(string issueKey)
        {
            string[] keyElements = issueKey.Split(KEY_SEPARATOR);

            if (keyElements.Length != 2)
                return issueKey;

            string issueProjectKey = keyElements[0];
            string issueNumber = keyElements[1];

            issueNumber = issueNumber.TrimStart(new char[] { '0' });

            return string.Format("{0}-{1}", issueProjectKey, issueNumber);
        }

        static readonly ILog mLog = LogManager.GetLogger("jiraconfiguration");
    }
}
