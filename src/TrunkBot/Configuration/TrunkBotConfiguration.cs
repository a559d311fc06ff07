/*
 * Turns the bot's JSON configuration text into a TrunkBotConfiguration object. BuildFromString
 * parses the text once and fills each nested group through three helpers, GetString, GetRequired
 * and GetBool. Each helper reads from a section that may be null, so a missing group yields nulls
 * or defaults instead of failing. Missing required fields throw, and so do two rules that involve
 * more than one field: at least one merge filter must be enabled, and a CI plug needs a plan.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace TrunkBot.Configuration
{
    /// <summary>
    /// The trunk bot settings, read from the mergebot's JSON configuration:
    /// {
    ///   "repository": "code", "trunk_branch": "/main", "branch_prefix": "task",
    ///   "bot_user": "api key of the user the bot works as",
    ///   "plastic_group": {
    ///     "is_approved_code_review_filter_enabled": false,
    ///     "is_branch_attr_filter_enabled": true,
    ///     "status_attribute_group": { "name": "status", "resolved_value": "resolved",
    ///       "testing_value": "testing", "failed_value": "failed", "merged_value": "merged" } },
    ///   "issues_group": { "plug": "jira", "project_key": "PRJ", "title_field": "summary",
    ///     "status_field_group": { "name": "status", "resolved_value": "Done",
    ///       "closed_value": "Closed" } },
    ///   "notifier_group": { "plug": "slack", "user_profile_field": "slack.id",
    ///     "fixed_recipients": "#builds" },
    ///   "ci_group": { "plug": "bamboo", "plan": "PRJ-TEST", "plan_after_checkin": "" }
    /// }
    /// The issue tracker, notifier and CI groups are optional: without a plug name the bot does
    /// without them (and, without CI, merges without building).
    /// </summary>
    public class TrunkBotConfiguration
    {
        /// <summary>
        /// Attribute name and values the merge bot writes on task branches: testing while merging,
        /// failed or merged at the end, and resolved again when a branch is queued anew. All five
        /// are required, so none of them is ever null.
        /// </summary>
        public class StatusAttribute
        {
            public string Name;
            public string ResolvedValue;
            public string TestingValue;
            public string FailedValue;
            public string MergedValue;
        }

        /// <summary>
        /// Its fields are null when the issues group or its status sub-group is missing, but the
        /// object itself is always built.
        /// </summary>
        public class IssueTracker
        {
            public string PlugName;
            public string ProjectKey;
            public string TitleField;
            public string StatusField;
            public string ResolvedValue;
            public string ClosedValue;
        }

        public class Notifier
        {
            public string PlugName;
            public string UserProfileField;
            /// <summary>
            /// Never null: an absent or empty field gives an empty array.
            /// </summary>
            public string[] FixedRecipients;
        }

        /// <summary>
        /// A null PlugName means the bot merges without building. PlanAfterCheckin is optional even
        /// when a plug is set.
        /// </summary>
        public class ContinuousIntegration
        {
            public string PlugName;
            public string Plan;
            public string PlanAfterCheckin;
        }

        public string Repository;
        public string TrunkBranch;
        /// <summary>
        /// Never null, because BuildFromString substitutes an empty string. The bot calls
        /// StartsWith on it, and an empty prefix matches every branch name.
        /// </summary>
        public string BranchPrefix;
        public string UserApiKey;
        public bool IsApprovedCodeReviewFilterEnabled;
        public bool IsBranchAttrFilterEnabled;
        public StatusAttribute Status;
        public IssueTracker Issues;
        public Notifier Notifications;
        public ContinuousIntegration CI;

        public static TrunkBotConfiguration BuildFromString(string config)
        {
            JObject json = JObject.Parse(config);

            TrunkBotConfiguration result = new TrunkBotConfiguration();
            result.Repository = GetRequired(json, "repository");
            result.TrunkBranch = GetRequired(json, "trunk_branch");
            // An empty or missing prefix becomes string.Empty rather than null.
            result.BranchPrefix = GetString(json, "branch_prefix") ?? string.Empty;
            result.UserApiKey = GetRequired(json, "bot_user");

            // May be null. GetBool then falls back to its defaults, so without this group the code
            // review filter is off and the branch attribute filter is on.
            JToken plastic = json["plastic_group"];
            result.IsApprovedCodeReviewFilterEnabled = GetBool(
                plastic, "is_approved_code_review_filter_enabled", false);
            result.IsBranchAttrFilterEnabled = GetBool(
                plastic, "is_branch_attr_filter_enabled", true);

            // Both filters can only end up false if the JSON turns off the attribute filter
            // explicitly, since its default is true.
            if (!result.IsApprovedCodeReviewFilterEnabled && !result.IsBranchAttrFilterEnabled)
                throw new Exception(
                    "The trunk bot needs the branch attribute filter, the code review filter or both.");

            // The status group is required even when only the review filter is enabled. Without
            // plastic_group, status is null and GetRequired throws for 'name'.
            JToken status = plastic?["status_attribute_group"];
            result.Status = new StatusAttribute
            {
                Name = GetRequired(status, "name"),
                ResolvedValue = GetRequired(status, "resolved_value"),
                TestingValue = GetRequired(status, "testing_value"),
                FailedValue = GetRequired(status, "failed_value"),
                MergedValue = GetRequired(status, "merged_value")
            };

            // A missing group leaves issues and issueStatus null, and every field below then reads
            // as null.
            JToken issues = json["issues_group"];
            JToken issueStatus = issues?["status_field_group"];
            result.Issues = new IssueTracker
            {
                PlugName = GetString(issues, "plug"),
                ProjectKey = GetString(issues, "project_key"),
                TitleField = GetString(issues, "title_field"),
                StatusField = GetString(issueStatus, "name"),
                ResolvedValue = GetString(issueStatus, "resolved_value"),
                ClosedValue = GetString(issueStatus, "closed_value")
            };

            JToken notifier = json["notifier_group"];
            result.Notifications = new Notifier
            {
                PlugName = GetString(notifier, "plug"),
                UserProfileField = GetString(notifier, "user_profile_field"),
                FixedRecipients = (GetString(notifier, "fixed_recipients") ?? string.Empty)
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => r.Trim()).ToArray()
            };

            JToken ci = json["ci_group"];
            result.CI = new ContinuousIntegration
            {
                PlugName = GetString(ci, "plug"),
                Plan = GetString(ci, "plan"),
                PlanAfterCheckin = GetString(ci, "plan_after_checkin")
            };

            // A plug without a plan is rejected. A plan without a plug is accepted and never used.
            if (!string.IsNullOrEmpty(result.CI.PlugName) && string.IsNullOrEmpty(result.CI.Plan))
                throw new Exception("The field 'ci_group.plan' must be defined in the config");

            return result;
        }

        static string GetString(JToken section, string fieldName)
        {
            // The null-conditional lets callers pass a missing section without checking it first.
            JToken value = section?[fieldName];

            if (value == null || value.Type == JTokenType.Null)
                return null;

            string result = value.Value<string>();
            // An empty string counts as absent, so GetRequired rejects "" as it rejects a missing
            // field.
            return string.IsNullOrEmpty(result) ? null : result;
        }

        static string GetRequired(JToken section, string fieldName)
        {
            string result = GetString(section, fieldName);

            if (result == null)
                throw new Exception(string.Format(
                    "The field '{0}' must be defined in the config", fieldName));

            return result;
        }

        /// <summary>
        /// A missing or JSON null value gives defaultValue. A real boolean is used as it is.
        /// </summary>
        static bool GetBool(JToken section, string fieldName, bool defaultValue)
        {
            JToken value = section?[fieldName];

            if (value == null || value.Type == JTokenType.Null)
                return defaultValue;

            if (value.Type == JTokenType.Boolean)
                return value.Value<bool>();

            // Any other token is read as text: "True" or "YES" give true, while "1", "no" or any
            // other text give false.
            string text = value.Value<string>();
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
