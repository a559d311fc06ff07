using System;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace ConflictsBot
{
    /// <summary>
    /// The conflicts bot settings, read from the mergebot's JSON configuration:
    /// {
    ///   "repository": "code", "trunk_branch": "/main", "branch_prefix": "task",
    ///   "bot_user": "api key of the user the bot works as",
    ///   "status_attribute_group": { "name": "status", "resolved_value": "resolved",
    ///     "failed_value": "failed" },
    ///   "notifier_group": { "plug": "slack", "user_profile_field": "slack.id",
    ///     "fixed_recipients": "#builds" }
    /// }
    /// The server URLs are for a bot run as its own process; in the server they are empty and
    /// unused.
    /// </summary>
    internal class ConflictsBotConfiguration
    {
        internal string Repository;
        internal string TrunkBranch;
        internal string BranchPrefix;
        internal string PlasticBotUserToken;
        internal string StatusAttributeName;
        internal string ResolvedValue;
        internal string FailedValue;
        internal string NotifierPlugName;
        internal string UserProfileField;
        internal string[] FixedRecipients;

        internal static ConflictsBotConfiguration BuildFromString(
            string configString, string restApiServerUrl, string webSocketServerUrl)
        {
            JObject config = JObject.Parse(configString);
            JToken status = config["status_attribute_group"];
            JToken notifier = config["notifier_group"];

            ConflictsBotConfiguration result = new ConflictsBotConfiguration();
            result.Repository = GetRequired(config, "repository");
            result.TrunkBranch = GetRequired(config, "trunk_branch");
            result.BranchPrefix = GetString(config, "branch_prefix") ?? string.Empty;
            result.PlasticBotUserToken = GetRequired(config, "bot_user");
            result.StatusAttributeName = GetRequired(status, "name");
            result.ResolvedValue = GetRequired(status, "resolved_value");
            result.FailedValue = GetRequired(status, "failed_value");
            result.NotifierPlugName = GetString(notifier, "plug");
            result.UserProfileField = GetString(notifier, "user_profile_field");
            result.FixedRecipients = (GetString(notifier, "fixed_recipients") ?? string.Empty)
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim()).ToArray();
            return result;
        }

        static string GetString(JToken section, string fieldName)
        {
            JToken value = section?[fieldName];

            if (value == null || value.Type == JTokenType.Null)
                return null;

            string result = value.Value<string>();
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
    }
}
