/*
 * Supplies the configuration and instances of the Axosoft extension. GetConfiguration first adds a
 * trailing slash to the stored root URL and then merges the stored values onto a default parameter
 * list. That list is built on first use and cached on the factory, so every later call gets the
 * same list. GetIssueTrackerExtension wraps a configuration in a new AxosoftExtension.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Axosoft
{
    class AxosoftExtensionFactory : IPlasticIssueTrackerExtensionFactory
    {
        public IssueTrackerConfiguration GetConfiguration(
                    IssueTrackerConfiguration storedConfiguration)
        {
            // The slash is added to the stored parameter in place before the merge, so the merged
            // root URL ends in "/" and OpenTaskExternally can append a page name to it; a null
            // stored configuration skips this step and gets the defaults in task-on-branch mode.
            if (storedConfiguration != null)
                SetEndingSlash(GetUrlParameter(storedConfiguration));

            return IssueTrackerConfigurationValidator
                    .UpgradeStoredConfigurationWithDefaultParams(
                        storedConfiguration, GetDefaultParameters());
        }

        public IPlasticIssueTrackerExtension GetIssueTrackerExtension(
                IssueTrackerConfiguration configuration)
        {
            return new AxosoftExtension(configuration);
        }

        public string GetIssueTrackerName()
        {
            return "OnTime";
        }

        /// <summary>
        /// The order of these adds becomes the order of parameters in every merged configuration,
        /// since the validator keeps the order of the default list.
        /// </summary>
        List<IssueTrackerConfigurationParameter> GetDefaultParameters()
        {
            if (mDefaultParameters != null)
                return mDefaultParameters;

            mDefaultParameters = new List<IssueTrackerConfigurationParameter>();

            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.BASE_URL_KEY, string.Empty,
                IssueTrackerConfigurationParameterType.String, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.USER_KEY, string.Empty,
                IssueTrackerConfigurationParameterType.User, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.PASSWORD_KEY, string.Empty,
                IssueTrackerConfigurationParameterType.Password, false));

            // The prefix parameters use the Separator type and default to the prefix constants of
            // AxosoftDefaultLinks.
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.DEFECT_PREFIX_KEY,
                $"{AxosoftDefaultLinks.DEFECT_PREFIX}",
                IssueTrackerConfigurationParameterType.Separator, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.TASK_PREFIX_KEY,
                $"{AxosoftDefaultLinks.TASK_PREFIX}",
                IssueTrackerConfigurationParameterType.Separator, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.FEATURE_PREFIX_KEY,
                $"{AxosoftDefaultLinks.FEATURE_PREFIX}",
                IssueTrackerConfigurationParameterType.Separator, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.INCIDENT_PREFIX_KEY,
                $"{AxosoftDefaultLinks.INCIDENT_PREFIX}",
                IssueTrackerConfigurationParameterType.Separator, false));

            // A Label parameter that holds guidance text rather than a setting.
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.DETAILS_LABEL_KEY,
                $"You must generate Client ID and Client Secret on the Axosoft admin dashboard",
                IssueTrackerConfigurationParameterType.Label, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.CLIENT_ID_KEY,
                string.Empty, IssueTrackerConfigurationParameterType.NonEmptyString, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.CLIENT_SECRET_KEY,
                string.Empty, IssueTrackerConfigurationParameterType.NonEmptyString, false));
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.CUSTOM_FIELD_NAME_KEY, "Plastic SCM",
                IssueTrackerConfigurationParameterType.NonEmptyString, false));
            // The pending statuses default to a comma-separated list of two names.
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                AxosoftExtension.PENDING_STATUS_LIST_NAME_KEY, "Open,In Progress",
                IssueTrackerConfigurationParameterType.NonEmptyString, false));

            return mDefaultParameters;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively, unlike the merge, and returns the first
        /// match or null.
        /// </summary>
        IssueTrackerConfigurationParameter GetUrlParameter(IssueTrackerConfiguration config)
        {
            foreach (IssueTrackerConfigurationParameter param in config.Parameters)
            {
                if (param.Name == AxosoftExtension.BASE_URL_KEY)
                    return param;
            }
            return null;
        }

        /// <summary>
        /// A missing or empty URL stays as it is, and a URL that already ends in "/" gets no second
        /// one: "x" becomes "x/".
        /// </summary>
        void SetEndingSlash(IssueTrackerConfigurationParameter urlParam)
        {
            if (urlParam == null || string.IsNullOrEmpty(urlParam.Value))
                return;

            if (!urlParam.Value.EndsWith(ENDING_SLASH))
                urlParam.Value += ENDING_SLASH;
        }

        List<IssueTrackerConfigurationParameter> mDefaultParameters;

        const string ENDING_SLASH = "/";
    }
}
