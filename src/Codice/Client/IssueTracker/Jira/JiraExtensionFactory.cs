/*
 * Creates JiraExtension instances and supplies the configuration parameters the extension reads.
 * GetConfiguration builds the default parameter list once per factory instance and passes it, with
 * the stored configuration, to IssueTrackerConfigurationValidator, whose result is returned. The
 * parameter names declared here must match the strings that JiraExtension and its helpers pass to
 * GetValue, such as "Custom Field ID" and "Status transitions".
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Client.IssueTracker;
using Codice.Client.IssueTracker.Jira;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraExtensionFactory : IPlasticIssueTrackerExtensionFactory
    {
        public IssueTrackerConfiguration GetConfiguration(
            IssueTrackerConfiguration storedConfiguration)
        {
            // The list is built on first use and reused by later calls on the same factory.
            if (mDefaultParameters == null)
            {
                mDefaultParameters = GetDefaultParameters();
            }

            return IssueTrackerConfigurationValidator
                .UpgradeStoredConfigurationWithDefaultParams(
                    storedConfiguration, mDefaultParameters);
        }

        public IPlasticIssueTrackerExtension GetIssueTrackerExtension(
            IssueTrackerConfiguration configuration)
        {
            // No connection is made here; the caller must call Connect on the returned extension.
            return new JiraExtension(configuration);
        }

        public string GetIssueTrackerName()
        {
            return "JIRA";
        }

        internal static List<IssueTrackerConfigurationParameter> GetDefaultParameters()
        {
            // Fifteen parameters, each with a name, a default value, a type and a flag. Renaming
            // one breaks the GetValue lookups that use the same string. The Custom Field ID
            // default of 10000 is non-empty, so a configuration that keeps it logs checkins to
            // customfield_10000 instead of adding comments. Issue query limit defaults to 50, and
            // TestConnection requires it to be a valid positive number.
            return new List<IssueTrackerConfigurationParameter>
            {
                new IssueTrackerConfigurationParameter(
                    "Host",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Host,
                    true),

                new IssueTrackerConfigurationParameter(
                    "User name",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.User,
                    false),

                new IssueTrackerConfigurationParameter(
                    "Password",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Password,
                    false),

                new IssueTrackerConfigurationParameter(
                    "Branch prefix",
                    "scm",
                    IssueTrackerConfigurationParameterType.BranchPrefix,
                    true),

                new IssueTrackerConfigurationParameter(
                    "Project Key",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Text,
                    true),

                 new IssueTrackerConfigurationParameter(
                    "Custom Field ID",
                    "10000",
                    IssueTrackerConfigurationParameterType.Text,
                    true),

                 new IssueTrackerConfigurationParameter(
                    "Use LDAP credentials if available",
                    "false",
                    IssueTrackerConfigurationParameterType.Boolean,
                    false),

                  new IssueTrackerConfigurationParameter(
                    "Use default proxy credentials",
                    "false",
                    IssueTrackerConfigurationParameterType.Boolean,
                    false),

                   new IssueTrackerConfigurationParameter(
                    "Issue query limit",
                    50.ToString(),
                    IssueTrackerConfigurationParameterType.Text,
                    false),

                   new IssueTrackerConfigurationParameter(
                    "Resolved issue states",
                    "Done",
                    IssueTrackerConfigurationParameterType.Text,
                    true),

                  new IssueTrackerConfigurationParameter(
                    "Issue types",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Text,
                    false),

                    new IssueTrackerConfigurationParameter(
                    "Fields mapping",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Text,
                    false),

                    new IssueTrackerConfigurationParameter(
                    "REST URL",
                    "/rest/api/2/",
                    IssueTrackerConfigurationParameterType.Text,
                    true),

                    new IssueTrackerConfigurationParameter(
                    "Task URL",
                    "/browse/",
                    IssueTrackerConfigurationParameterType.Text,
                    true),

                    new IssueTrackerConfigurationParameter(
                    "Status transitions",
                    string.Empty,
                    IssueTrackerConfigurationParameterType.Text,
                    true)
            };
        }

        /// <summary>
        /// Null until GetConfiguration first runs.
        /// </summary>
        List<IssueTrackerConfigurationParameter> mDefaultParameters;
    }
}
