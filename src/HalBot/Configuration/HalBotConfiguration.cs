/*
 * Builds the bot's settings tree from a JSON configuration document. BuildFromJObject reads a few
 * root fields and then passes each named group token to the static BuildFromConfig of the matching
 * nested class, which may in turn hand sub-groups to deeper classes. Every leaf value is read
 * through the Field helpers. These return an empty string or a supplied default when a section or
 * key is absent, log each value they read with known secret keys masked, and throw
 * NotSupportedException for malformed booleans, encryption settings or secrets. Build and
 * BuildFromString only add file reading and JSON parsing in front of BuildFromJObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.CM.Server.Devops;

using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json.Linq;

namespace HalBot.Configuration
{
    /// <summary>
    /// Root of the settings tree; instances are created only through the static Build methods,
    /// because the constructor is private.
    /// </summary>
    internal class HalBotConfiguration
    {
        /// <summary>
        /// Version control settings. Every property has a private setter, so values are assigned
        /// only inside BuildFromConfig.
        /// </summary>
        internal class PlasticSCM
        {
            internal string Server { get; private set; }
            internal string Repository { get; private set; }
            internal string WebSocketServerUrl { get; private set; }
            internal string ApiRestServerUrl { get; private set; }
            /// <summary>
            /// Read from the "botUser" key, which Field lists as a secret, so its value shows as a
            /// mask in the debug log.
            /// </summary>
            internal string ApiRestToken { get; private set; }
            /// <summary>
            /// Comes from the root "upgradeServer" flag passed in by the caller, not from
            /// plasticGroup.
            /// </summary>
            internal bool UpgradeServer { get; private set; }
            internal string MainBranch { get; private set; }
            internal string PlasticBranchPrefix { get; private set; }
            /// <summary>
            /// This and the other group objects below stay null when plasticGroup is missing,
            /// because BuildFromConfig returns before building them.
            /// </summary>
            internal ProductLabelPrefixes LabelPrefixes { get; private set; }
            internal StatusAttribute StatusAttrConfig { get; private set; }
            internal ForceReleaseAttribute ForceReleaseAttrConfig { get; private set; }
            internal SkipPlanAttribute SkipPlanAttrConfig { get; private set; }
            internal BrokenBuildAttribute BrokenBuildAttrConfig { get; private set; }
            internal PublishedReleaseAttribute PublishAttrConfig { get; private set; }
            internal string BuildNumberAttrName { get; private set; }
            internal bool IsApprovedCodeReviewFilterEnabled { get; private set; }
            /// <summary>
            /// Not read from JSON; it is derived from StatusAttrConfig in BuildFromConfig.
            /// </summary>
            internal bool IsBranchAttrFilterEnabled { get; private set; }
            internal Encryption EncryptionConfig { get; private set; }
            internal ReleaseNotesConfig ReleaseNotes { get; private set; }

            internal class ProductLabelPrefixes
            {
                internal string PlasticLabelPrefix { get; private set; }
                internal string PlasticRegExLabelFormat { get; private set; }

                /// <summary>
                /// A missing labelPrefixesGroup is accepted: GetString tolerates a null section, so
                /// both prefixes become empty strings and a warning is logged for each.
                /// </summary>
                internal static ProductLabelPrefixes BuildFromConfig(
                    JToken plasticLabelPrefixesToken)
                {
                    ProductLabelPrefixes result = new ProductLabelPrefixes();

                    result.PlasticLabelPrefix = Field.GetString(
                        plasticLabelPrefixesToken, "plasticLabelPrefix");
                    result.PlasticRegExLabelFormat = Field.GetString(
                        plasticLabelPrefixesToken, "plasticRegExLabelFormat");
                    return result;
                }
            }

            internal class StatusAttribute
            {
                internal string StatusAttrName { get; private set; }
                internal string ResolvedValue { get; private set; }
                internal string FailedValue { get; private set; }
                internal string MergedValue { get; private set; }

                /// <summary>
                /// Same null tolerance as the other groups: a missing statusAttributeGroup yields
                /// four empty strings rather than a null object.
                /// </summary>
                internal static StatusAttribute BuildFromConfig(
                    JToken plasticStatusAttrToken)
                {
                    StatusAttribute result = new StatusAttribute();

                    result.StatusAttrName = Field.GetString(
                        plasticStatusAttrToken, "statusAttribute");
                    result.ResolvedValue = Field.GetString(
                        plasticStatusAttrToken, "resolvedValue");
                    result.FailedValue = Field.GetString(
                        plasticStatusAttrToken, "failedValue");
                    result.MergedValue = Field.GetString(
                        plasticStatusAttrToken, "mergedValue");
                    return result;
                }
            }

            internal class ForceReleaseAttribute
            {
                internal string ForceReleaseAttrName { get; private set; }
                internal string ForceValueOverrideBroken { get; private set; }
                internal string ForceValueDoNotOverrideBroken { get; private set; }

                /// <summary>
                /// A missing group gives three empty strings.
                /// </summary>
                internal static ForceReleaseAttribute BuildFromConfig(
                    JToken forceReleaseAttrToken)
                {
                    ForceReleaseAttribute result = new ForceReleaseAttribute();

                    result.ForceReleaseAttrName = Field.GetString(
                        forceReleaseAttrToken, "forceReleaseAttribute");
                    result.ForceValueOverrideBroken = Field.GetString(
                        forceReleaseAttrToken, "forceValueOverrideBroken");
                    result.ForceValueDoNotOverrideBroken = Field.GetString(
                        forceReleaseAttrToken, "forceValueDoNotOverrideBroken");
                    return result;
                }
            }

            internal class SkipPlanAttribute
            {
                internal string SkipPlanAttrName { get; private set; }

                /// <summary>
                /// Empty string when skipPlanAttributeGroup or its key is absent.
                /// </summary>
                internal static SkipPlanAttribute BuildFromConfig(
                    JToken skipPlanAttrToken)
                {
                    SkipPlanAttribute result = new SkipPlanAttribute();

                    result.SkipPlanAttrName = Field.GetString(
                        skipPlanAttrToken, "skipPlanAttribute");
                    return result;
                }
            }

            internal class BrokenBuildAttribute
            {
                internal string BrokenBuildStatusAttrName { get; private set; }
                internal string ReadyValue { get; private set; }
                internal string BrokenValue { get; private set; }

                /// <summary>
                /// A missing group gives three empty strings.
                /// </summary>
                internal static BrokenBuildAttribute BuildFromConfig(
                    JToken brokenBuildAttrToken)
                {
                    BrokenBuildAttribute result = new BrokenBuildAttribute();

                    result.BrokenBuildStatusAttrName = Field.GetString(
                        brokenBuildAttrToken, "brokenBuildAttribute");
                    result.ReadyValue = Field.GetString(
                        brokenBuildAttrToken, "readyValue");
                    result.BrokenValue = Field.GetString(
                        brokenBuildAttrToken, "brokenValue");
                    return result;
                }
            }

            internal class PublishedReleaseAttribute
            {
                internal string PublishAttrName { get; private set; }
                internal string PublishedValue { get; private set; }

                internal static PublishedReleaseAttribute BuildFromConfig(
                    JToken publishAttrToken)
                {
                    PublishedReleaseAttribute result = new PublishedReleaseAttribute();

                    result.PublishAttrName = Field.GetString(
                        publishAttrToken, "publishAttribute");
                    // The JSON key is "publishedPublishStatus", which differs from the property
                    // name.
                    result.PublishedValue = Field.GetString(
                        publishAttrToken, "publishedPublishStatus");
                    return result;
                }
            }

            /// <summary>
            /// Encryption choice and password. Type is None only when encryptionGroup is entirely
            /// absent.
            /// </summary>
            internal class Encryption
            {
                internal EncryptionType Type { get; private set; }
                internal string Password { get; private set; }

                /// <summary>
                /// Trace: no group gives None with a null password; {"encryptionPassword": "p"}
                /// gives Aes128, since an empty type falls back to it; type "aes256" gives Aes256,
                /// because matching ignores case; type "Des" throws NotSupportedException after the
                /// password step. Any failure here propagates out of the whole configuration build.
                /// </summary>
                internal static Encryption BuildFromConfig(
                    JToken encryptionToken)
                {
                    Encryption result = new Encryption();

                    if (encryptionToken == null)
                    {
                        result.Password = null;
                        result.Type = EncryptionType.None;
                        return result;
                    }

                    result.Password = Field.GetString(
                        encryptionToken, "encryptionPassword");
                    string encryptionType = Field.GetString(
                        encryptionToken, "encryptionType");

                    // A type without a password is rejected, but a password without a type is
                    // allowed and falls through to the Aes128 default.
                    if (string.IsNullOrEmpty(result.Password) &&
                        !string.IsNullOrEmpty(encryptionType))
                    {
                        throw new NotSupportedException(
                            $"Missing password for required encryption type '{encryptionType}'.");
                    }

                    // The configured password is replaced with the result of this call. The call
                    // runs before the type is validated, and also runs when both password and type
                    // are empty strings.
                    result.Password = CryptoServices.GetDecryptedPassword(result.Password);

                    // Empty covers both a missing key and "", because GetString returns
                    // string.Empty for an absent field.
                    if (string.IsNullOrEmpty(encryptionType) ||
                        encryptionType.Equals("Aes128", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Type = EncryptionType.Aes128;
                        return result;
                    }

                    if (encryptionType.Equals("Aes192", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Type = EncryptionType.Aes192;
                        return result;
                    }

                    if (encryptionType.Equals("Aes256", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Type = EncryptionType.Aes256;
                        return result;
                    }

                    throw new NotSupportedException(
                        $"EncryptionType '{encryptionType}' is not supported");
                }
            }

            internal class ReleaseNotesConfig
            {
                internal string ReleaseNotesAttrName { get; private set; }
                internal string NewNoteStartToken { get; private set; }
                internal string BugNoteStartToken { get; private set; }

                /// <summary>
                /// A missing releaseNotes group gives three empty strings.
                /// </summary>
                internal static ReleaseNotesConfig BuildFromConfig(
                    JToken releaseNotesToken)
                {
                    return new ReleaseNotesConfig()
                    {
                        ReleaseNotesAttrName = Field.GetString(
                            releaseNotesToken, "releaseNotesAttrName"),
                        NewNoteStartToken = Field.GetString(
                            releaseNotesToken, "newNoteStartToken"),
                        BugNoteStartToken = Field.GetString(
                            releaseNotesToken, "bugNoteStartToken")
                    };
                }
            }

            /// <summary>
            /// The first five values come from the caller, and the rest from the plasticGroup
            /// token. The three reads before the null check still run on a null token and yield
            /// empty strings, so MainBranch and ApiRestToken are never null, although they may be
            /// empty.
            /// </summary>
            internal static PlasticSCM BuildFromConfig(
                string plasticServer,
                string restApiServerUrl,
                string webSocketServerUrl,
                string repository,
                bool bUpgradeServerAfterMergeTask,
                JToken plasticConfigToken)
            {
                PlasticSCM result = new PlasticSCM();

                result.Server = plasticServer;
                result.ApiRestServerUrl = restApiServerUrl;
                result.WebSocketServerUrl = webSocketServerUrl;
                result.Repository = repository;
                result.UpgradeServer = bUpgradeServerAfterMergeTask;

                result.ApiRestToken = Field.GetString(
                    plasticConfigToken, "botUser");
                result.MainBranch = Field.GetString(
                    plasticConfigToken, "trunkBranch");
                result.BuildNumberAttrName = Field.GetString(
                    plasticConfigToken, "buildNumberAttribute");

                // With no plasticGroup, the result keeps null group objects and false flags. Code
                // that reads StatusAttrConfig or EncryptionConfig must allow for that.
                if (plasticConfigToken == null)
                    return result;

                result.PlasticBranchPrefix = Field.GetString(
                    plasticConfigToken, "plasticBranchPrefix");

                // Each sub-group may be missing on its own; the nested builders then fill empty
                // strings rather than failing.
                result.LabelPrefixes = ProductLabelPrefixes.BuildFromConfig(
                    plasticConfigToken["labelPrefixesGroup"]);

                result.StatusAttrConfig = StatusAttribute.BuildFromConfig(
                    plasticConfigToken["statusAttributeGroup"]);

                result.ForceReleaseAttrConfig = ForceReleaseAttribute.BuildFromConfig(
                    plasticConfigToken["forceReleaseAttributeGroup"]);

                result.SkipPlanAttrConfig = SkipPlanAttribute.BuildFromConfig(
                    plasticConfigToken["skipPlanAttributeGroup"]);

                result.BrokenBuildAttrConfig = BrokenBuildAttribute.BuildFromConfig(
                    plasticConfigToken["brokenBuildStatusAttributeGroup"]);

                result.PublishAttrConfig = PublishedReleaseAttribute.BuildFromConfig(
                    plasticConfigToken["publishedReleaseAttributeGroup"]);

                // A missing codeReviewGroup or isEnabled key gives false. Accepted values are JSON
                // true/false or the strings "yes"/"no".
                result.IsApprovedCodeReviewFilterEnabled =
                    Field.GetBool(plasticConfigToken["codeReviewGroup"],
                        "isEnabled", false);

                // Must run after StatusAttrConfig is assigned. It is true only when both the
                // attribute name and the resolved value are non-blank; for example, name "status"
                // with resolvedValue "" gives false.
                result.IsBranchAttrFilterEnabled =
                    !string.IsNullOrWhiteSpace(result.StatusAttrConfig.StatusAttrName)
                    && !string.IsNullOrWhiteSpace(result.StatusAttrConfig.ResolvedValue);

                // A missing encryptionGroup gives Type None instead of the Aes128 default.
                result.EncryptionConfig = Encryption.BuildFromConfig(
                    plasticConfigToken["encryptionGroup"]);

                result.ReleaseNotes = ReleaseNotesConfig.BuildFromConfig(
                    plasticConfigToken["releaseNotes"]);

                return result;
            }
        }

        /// <summary>
        /// Issue tracker settings; Jira is the only tracker read here.
        /// </summary>
        internal class IssueTracker
        {
            //The JiraConfig type object for IssueTracker: Jira access configuration
            internal JiraConfig Jira { get; set; }

            /**
        * Static method to Build the IssueTracker (Jira class) from the
        * configuration token.
        */
            internal static IssueTracker BuildFromConfig(
                JToken trackerConfigToken)
            {
                // Unlike the Field helpers, this indexes the token directly, so issuesGroup must
                // be present in the configuration.
                return new IssueTracker()
                {
                    Jira = JiraConfig.BuildFromConfig(
                        trackerConfigToken["jira"])
                };
            }

            /// <summary>
            /// Jira settings with init-only properties, set once in BuildFromConfig.
            /// </summary>
            internal class JiraConfig
            {
                internal string PlugName { get; init; }
                internal string ProjectKey { get; init; }
                internal FieldNames Fields { get; init; }
                internal StatusNames Statuses { get; init; }

                internal class FieldNames
                {
                    internal string Title { get; init; }
                    internal string Status { get; init; }
                    internal string AssignedEngineer { get; init; }

                    /// <summary>
                    /// A missing fields object gives empty strings for all three names.
                    /// </summary>
                    internal static FieldNames BuildFromConfig(
                        JToken fieldsToken)
                    {
                        return new FieldNames()
                        {
                            Title = Field.GetString(
                                fieldsToken, "title"),
                            Status = Field.GetString(
                                fieldsToken, "status"),
                            AssignedEngineer = Field.GetString(
                                fieldsToken, "assigned")
                        };
                    }
                }

                internal class StatusNames
                {
                    internal string Open { get; init; }
                    internal string Resolved { get; init; }
                    internal string Merged { get; init; }

                    /// <summary>
                    /// A missing statuses object gives empty strings for all three names.
                    /// </summary>
                    internal static StatusNames BuildFromConfig(
                        JToken statusToken)
                    {
                        return new StatusNames()
                        {
                            Open = Field.GetString(
                                statusToken, "open"),
                            Resolved = Field.GetString(
                                statusToken, "resolved"),
                            Merged = Field.GetString(
                                statusToken, "merged")
                        };
                    }
                }

                /// <summary>
                /// The jira object itself must exist, because it is indexed for "fields" and
                /// "statuses". Those two sub-objects may be absent.
                /// </summary>
                internal static JiraConfig BuildFromConfig(JToken jiraToken)
                {
                    return new JiraConfig()
                    {
                        PlugName = Field.GetString(jiraToken, "plugName"),
                        ProjectKey = Field.GetString(
                            jiraToken, "projectKey"),
                        Fields = FieldNames.BuildFromConfig(
                            jiraToken["fields"]),
                        Statuses = StatusNames.BuildFromConfig(
                            jiraToken["statuses"])
                    };
                }
            }
        }

        /// <summary>
        /// Settings for the CI plug. The three numeric limits fall back to the constants below when
        /// their keys are absent.
        /// </summary>
        internal class ContinuousIntegration
        {
            /// <summary>
            /// Used when integratedTasksThresholdPlasticRelease is absent: 4 tasks.
            /// </summary>
            private const int DEFAULT_MAX_PLASTIC_PENDING_TASKS_TO_RELEASE = 4;
            /// <summary>
            /// 3 * 60 = 180 minutes for a task build.
            /// </summary>
            private const int DEFAULT_MAX_BUILD_TIME_FOR_TASK_BUILD_MINUTES = 3 * 60;
            /// <summary>
            /// 5 * 60 = 300 minutes for a release build.
            /// </summary>
            private const int DEFAULT_MAX_BUILD_TIME_FOR_RELESE_BUILD_MINUTES = 5 * 60;

            internal string Name { get; private set; }
            internal int MaxPlasticPendingTasksToRelease { get; private set; }
            internal int MaxBuildTimeMinutesForTask { get; private set; }
            internal int MaxBuildTimeMinutesForRelease { get; private set; }
            /// <summary>
            /// Read-only view over a case-insensitive dictionary, so a lookup for "API_KEY" also
            /// finds "api_key". It is empty, never null, when no secrets object is configured.
            /// </summary>
            internal IReadOnlyDictionary<string, string> Secrets { get; private set; }

            internal static ContinuousIntegration BuildFromConfig(
                JToken ciConfigToken)
            {
                ContinuousIntegration result = new ContinuousIntegration();

                // The CI plug name is read from the "plug" key.
                result.Name = Field.GetString(ciConfigToken, "plug");

                result.MaxPlasticPendingTasksToRelease = Field.GetInt(ciConfigToken,
                    "integratedTasksThresholdPlasticRelease",
                        DEFAULT_MAX_PLASTIC_PENDING_TASKS_TO_RELEASE);

                result.MaxBuildTimeMinutesForTask = Field.GetInt(ciConfigToken,
                    "maxBuildTimeMinutesForTask",
                        DEFAULT_MAX_BUILD_TIME_FOR_TASK_BUILD_MINUTES);

                result.MaxBuildTimeMinutesForRelease = Field.GetInt(ciConfigToken,
                    "maxBuildTimeMinutesForRelease",
                        DEFAULT_MAX_BUILD_TIME_FOR_RELESE_BUILD_MINUTES);

                // Throws NotSupportedException if any secret entry breaks the rules in
                // Field.GetSecrets.
                result.Secrets = Field.GetSecrets(ciConfigToken, "secrets");

                return result;
            }
        }

        /// <summary>
        /// Used for both the Slack and the email notifier groups; only the source token differs.
        /// </summary>
        internal class Notifier
        {
            internal string Name { get; private set; }
            internal string UserProfileField { get; private set; }
            internal string[] FixedRecipients { get; private set; }

            internal static Notifier BuildFromConfig(
                JToken notifierConfigToken)
            {
                Notifier result = new Notifier();

                result.Name = Field.GetString(
                    notifierConfigToken, "plug");
                result.UserProfileField = Field.GetString(
                    notifierConfigToken, "userProfileField");

                // Splits on either ';' or ',' and drops empty pieces. A missing key gives
                // string.Empty and therefore an empty array.
                string[] recipients = Field.GetString(
                    notifierConfigToken, "fixedRecipients")
                        .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Each piece is trimmed. For example, "ops; dev,,qa " splits to "ops", " dev", "qa
                // " and ends as "ops", "dev", "qa".
                result.FixedRecipients = new string[recipients.Length];
                for (int i = 0; i < recipients.Length; i++)
                {
                    result.FixedRecipients[i] = recipients[i].Trim();
                }

                return result;
            }
        }

        /// <summary>
        /// Slack command listener credentials. Its setters are public, unlike most groups.
        /// applicationToken and botToken are masked when logged.
        /// </summary>
        internal class SlackBotConfiguration
        {
            internal string ApplicationToken { get; set; }
            internal string BotToken { get; set; }
            internal string BotUid { get; set; }

            /// <summary>
            /// A missing slackbotCommandListenerGroup gives three empty strings.
            /// </summary>
            internal static SlackBotConfiguration BuildFromConfig(
                JToken slackBotConfigToken)
            {
                SlackBotConfiguration result = new SlackBotConfiguration();

                result.ApplicationToken = Field.GetString(
                    slackBotConfigToken, "applicationToken");
                result.BotToken = Field.GetString(
                    slackBotConfigToken, "botToken");
                result.BotUid = Field.GetString(
                    slackBotConfigToken, "botUid");
                return result;
            }
        }

        /// <summary>
        /// Reading helpers shared by every group builder. Each one logs what it read or the
        /// fallback it used.
        /// </summary>
        internal static class Field
        {
            /// <summary>
            /// Written to the log instead of the value of any secret field or entry.
            /// </summary>
            const string MASKED_SECRET_VALUE = "********";

            /// <summary>
            /// Compared ignoring case. Membership affects only logging; GetString still returns the
            /// real value.
            /// </summary>
            static readonly HashSet<string> SECRET_FIELDS = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase)
            {
                "botUser",
                "encryptionPassword",
                "applicationToken",
                "botToken"
            };

            /// <summary>
            /// A name starts with a letter or '_', followed by letters, digits or '_'. "API_KEY"
            /// and "_x1" pass; "2fa" and "my-key" fail.
            /// </summary>
            static readonly Regex SECRET_KEY_REGEX = new Regex(
                "^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

            /// <summary>
            /// Returns string.Empty, never null, when the section or the key is missing, so callers
            /// can call string methods on the result without a null check for that case.
            /// </summary>
            internal static string GetString(
                JToken section, string fieldName)
            {
                if (section == null || section[fieldName] == null)
                {
                    LogUndefinedParam(section, fieldName, string.Empty);
                    return string.Empty;
                }

                // The raw token is converted to a string.
                string result = section[fieldName].Value<string>();

                // The log line names the full JSON path of the section, so entries from nested
                // groups can be told apart.
                LogConfigParam(section.Path, fieldName,
                    SECRET_FIELDS.Contains(fieldName) ? MASKED_SECRET_VALUE : result);
                return result;
            }

            /// <summary>
            /// Boolean reader with a fallback for absent values. Only a JSON boolean or the strings
            /// "yes"/"no", ignoring case, are accepted.
            /// </summary>
            internal static bool GetBool(
                JToken section, string fieldName, bool defaultValue)
            {
                if (section == null || section[fieldName] == null)
                {
                    LogUndefinedParam(section, fieldName, defaultValue.ToString());
                    return defaultValue;
                }

                JToken value = section[fieldName];
                bool result = false;

                // A real JSON boolean is taken as is.
                if (value.Type == JTokenType.Boolean)
                {
                    result = value.Value<bool>();
                    LogConfigParam(section.Path, fieldName, result.ToString());
                    return result;
                }

                // Numbers, objects and other token kinds throw; for example, 1 is rejected rather
                // than read as true.
                if (value.Type != JTokenType.String)
                {
                    throw new NotSupportedException(
                        string.Format("Value {0} is not supported", value.ToString()));
                }

                string strValue = value.Value<string>();

                // The string "true" is not accepted: only "yes" and "no" reach a result, and any
                // other string throws below.
                if ("yes".Equals(strValue, StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                    LogConfigParam(section.Path, fieldName, result.ToString());
                    return result;
                }

                if ("no".Equals(strValue, StringComparison.OrdinalIgnoreCase))
                {
                    result = false;
                    LogConfigParam(section.Path, fieldName, result.ToString());
                    return false;
                }

                throw new NotSupportedException(
                    string.Format("Value {0} is not supported", strValue));
            }

            /// <summary>
            /// Returns defaultValue when the section or key is absent. Otherwise the token is
            /// converted with Value&lt;int&gt;, and a conversion failure propagates.
            /// </summary>
            internal static int GetInt(
                JToken section, string fieldName, int defaultValue)
            {
                if (section == null || section[fieldName] == null)
                {
                    LogUndefinedParam(section, fieldName, defaultValue.ToString());
                    return defaultValue;
                }

                int result = section[fieldName].Value<int>();

                LogConfigParam(section.Path, fieldName, result.ToString());
                return result;
            }

            //Reads a JSON object of named string secrets.
            //Values are masked in the log.
            internal static Dictionary<string, string> GetSecrets(
                JToken section, string fieldName)
            {
                // The case-insensitive comparer is what makes the duplicate check below catch
                // names that differ only by case.
                var secrets = new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

                // An absent secrets key yields an empty dictionary. The fallback is logged as
                // "{}".
                if (section == null || section[fieldName] == null)
                {
                    LogUndefinedParam(section, fieldName, "{}");
                    return secrets;
                }

                // Arrays, strings and other non-object values are rejected, and the error reports
                // their JSON path.
                JObject secretsObject = section[fieldName] as JObject;
                if (secretsObject == null)
                {
                    throw new NotSupportedException(
                        string.Format("Config:[{0}] must be a JSON object",
                            section[fieldName].Path));
                }

                // Each entry is checked for a valid name, then a string value, then uniqueness.
                // The first failure throws, so no partly filled dictionary is returned.
                foreach (JProperty secret in secretsObject.Properties())
                {
                    if (!SECRET_KEY_REGEX.IsMatch(secret.Name))
                    {
                        throw new NotSupportedException(
                            string.Format("Config:[{0}] is not a valid secret name. " +
                                "Use only letters, digits and '_', and don't start with a digit",
                                    secret.Path));
                    }

                    // Numbers, booleans, nulls and nested objects are rejected as secret values.
                    if (secret.Value.Type != JTokenType.String)
                    {
                        throw new NotSupportedException(
                            string.Format("Config:[{0}] must be a string value", secret.Path));
                    }

                    // Example: {"Token": "a", "TOKEN": "b"} throws on the second entry, because
                    // the comparer treats both names as equal.
                    if (secrets.ContainsKey(secret.Name))
                    {
                        throw new NotSupportedException(
                            string.Format("Config:[{0}] is duplicated " +
                                "(secret names are case-insensitive)", secret.Path));
                    }

                    secrets.Add(secret.Name, secret.Value.Value<string>());
                    // Only the secret's name reaches the log; its value is always replaced by the
                    // mask.
                    LogConfigParam(secretsObject.Path, secret.Name, MASKED_SECRET_VALUE);
                }

                return secrets;
            }

            /// <summary>
            /// Debug-level line of the form Config:[section.field]=value.
            /// </summary>
            static void LogConfigParam(string sectionPath, string fieldName, string fieldValue)
            {
                mLog.DebugFormat("Config:[{0}.{1}]={2}",
                    sectionPath, fieldName, fieldValue);
            }

            /// <summary>
            /// The path and a dot are prefixed only when the section has a non-empty path. For
            /// example, a missing root "server" logs Config:[server]=UNDEFINED -&gt; FALLBACK
            /// VALUE=[] at warning level.
            /// </summary>
            static void LogUndefinedParam(JToken section, string fieldName, string fallbackValue)
            {
                mLog.WarnFormat("Config:[{0}{1}]=UNDEFINED -> FALLBACK VALUE=[{2}]",
                    section == null || string.IsNullOrEmpty(section.Path) ?
                        string.Empty : section.Path + ".",
                    fieldName, fallbackValue);
            }

            /// <summary>
            /// Logger shared by all Field helpers, under a fixed name.
            /// </summary>
            static readonly ILog mLog = LogManager.GetLogger(
                "HalBot-Configuration");
        }

        /// <summary>
        /// From the root "queue_again_on_fail" flag; false when absent.
        /// </summary>
        internal readonly bool QueueAgainOnFail;

        /// <summary>
        /// Always built, although its group objects may be null when plasticGroup is missing.
        /// </summary>
        internal readonly PlasticSCM Plastic;

        internal readonly IssueTracker Tracker;

        internal readonly ContinuousIntegration CiBuilder;

        /// <summary>
        /// Built from notifierSlackGroup.
        /// </summary>
        internal readonly Notifier SlackNotifier;

        /// <summary>
        /// Built from notifierEmailGroup.
        /// </summary>
        internal readonly Notifier EmailNotifier;
        /// <summary>
        /// Built from slackbotCommandListenerGroup.
        /// </summary>
        internal readonly SlackBotConfiguration SlackBot;

        /// <summary>
        /// Static constructor from the cm tool and the HalBot configuration files
        /// </summary>
        /// <param name="configFile">The HalBot configuration file</param>
        internal static HalBotConfiguration Build(
            string configFile,
            string restApiServerUrl,
            string webSocketServerUrl)
        {
            // The whole file is read into memory, and file access exceptions propagate to the
            // caller.
            return BuildFromString(
                File.ReadAllText(configFile), restApiServerUrl, webSocketServerUrl);
        }

        /// <summary>
        /// Static constructor from the cm tool and the HalBot configuration file inlined
        /// </summary>
        /// <param name="configString">The HalBot configuration file to be parsed</param>
        internal static HalBotConfiguration BuildFromString(
            string configString,
            string restApiServerUrl,
            string webSocketServerUrl)
        {
            // JObject.Parse throws when the text is not valid JSON or its root is not an object.
            return BuildFromJObject(
                JObject.Parse(configString), restApiServerUrl, webSocketServerUrl);
        }

        /// <summary>
        /// Static constructor from the cm tool and the HalBot configuration file as JObject
        /// </summary>
        /// <param name="config">The HalBot configuration file in JObject representation</param>
        internal static HalBotConfiguration BuildFromJObject(
            JObject config,
            string restApiServerUrl,
            string webSocketServerUrl)
        {
            // A null object gives a null configuration instead of an exception; callers of this
            // overload must check for it.
            if (config == null)
            {
                return null;
            }

            // Server and repository come from the root object and are passed into the version
            // control group.
            string server = Field.GetString(config, "server");
            string repository = Field.GetString(config, "repository");

            // Read here rather than inside plasticGroup, and passed through as UpgradeServer.
            bool upgradeServerAfterMergeTask = Field.GetBool(
                config, "upgradeServer", false);
            bool queueAgainOnFail = Field.GetBool(config, "queue_again_on_fail", false);

            // plasticGroup may be missing; see PlasticSCM.BuildFromConfig for what stays null
            // then.
            PlasticSCM plastic = PlasticSCM.BuildFromConfig(
                server, restApiServerUrl, webSocketServerUrl,
                repository, upgradeServerAfterMergeTask,
                config["plasticGroup"]);

            // This throws if issuesGroup is missing, so that group is required.
            IssueTracker issueTracker = IssueTracker.BuildFromConfig(
                config["issuesGroup"]);

            // A missing ciGroup gives an empty plug name, the default limits and no secrets.
            ContinuousIntegration ciConfig = ContinuousIntegration.BuildFromConfig(
                config["ciGroup"]);

            // Slack and email reuse the same Notifier type; only the group token differs.
            Notifier slackConfig = Notifier.BuildFromConfig(
                config["notifierSlackGroup"]);

            Notifier emailConfig = Notifier.BuildFromConfig(
                config["notifierEmailGroup"]);

            SlackBotConfiguration slackBotCommandListenerConfig =
                SlackBotConfiguration.BuildFromConfig(
                    config["slackbotCommandListenerGroup"]);

            // The groups are stored in readonly fields, so each one is fixed after construction.
            return new HalBotConfiguration(
                queueAgainOnFail,
                plastic,
                issueTracker,
                ciConfig,
                slackConfig,
                emailConfig,
                slackBotCommandListenerConfig);
        }

        /// <summary>
        /// Constructor from the cm tool and the HalBot configuration files.
        /// </summary>
        /// <param name="queueAgainOnFail">Value of the queue_again_on_fail option in HalBot's config</param>
        /// <param name="plastic">The Plastic SCM configuration items</param>
        /// <param name="issueTracker">The issue tracker configuration items</param>
        /// <param name="ciConfig">The CI configuration items</param>
        /// <param name="slackConfig">The Slack notifier configuration items</param>
        /// <param name="emailConfig">The SMTP e-mail notifier configuration items</param>
        /// <param name="slackBotCommandListenerConfig">The Slack bot command listener configuration items</param>
        HalBotConfiguration(
            bool queueAgainOnFail,
            PlasticSCM plastic,
            IssueTracker issueTracker,
            ContinuousIntegration ciConfig,
            Notifier slackConfig,
            Notifier emailConfig,
            SlackBotConfiguration slackBotCommandListenerConfig)
        {
            // The constructor only stores its arguments; no validation happens here.
            QueueAgainOnFail = queueAgainOnFail;
            Plastic = plastic;
            Tracker = issueTracker;
            CiBuilder = ciConfig;
            SlackNotifier = slackConfig;
            EmailNotifier = emailConfig;
            SlackBot = slackBotCommandListenerConfig;
        }
    }
}
