/*
 * Produces Mantis extensions and their configurations. GetConfiguration merges a stored
 * configuration onto the Mantis default parameters through IssueTrackerConfigurationValidator.
 * GetIssueTrackerExtension wraps whatever configuration it is handed in a new MantisExtension.
 */
using System.Collections.Generic;

using log4net;


namespace Codice.Client.IssueTracker.Mantis
{
    public class MantisExtensionFactory : IPlasticIssueTrackerExtensionFactory
    {
        public IssueTrackerConfiguration GetConfiguration(
            IssueTrackerConfiguration storedConfiguration)
        {
            return IssueTrackerConfigurationValidator.UpgradeStoredConfigurationWithDefaultParams(
                storedConfiguration,
                GetDefaultParameters());
        }

        public IPlasticIssueTrackerExtension GetIssueTrackerExtension(
            IssueTrackerConfiguration configuration)
        {
            return new MantisExtension(configuration);
        }

        public string GetIssueTrackerName()
        {
            return "Mantis";
        }

        /// <summary>
        /// Built on the first call and cached in the field. Later calls return the same list
        /// instance, whose parameter objects the validator overwrites with stored values. The
        /// defaults give an empty base URL and user, the prefix "scm", "/plastic.php" as the PHP
        /// path, "/view.php?id={0}" as the show-bug format and "UTF-8" as the encoding.
        /// </summary>
        List<IssueTrackerConfigurationParameter> GetDefaultParameters()
        {
            if (mDefaultParameters != null)
                return mDefaultParameters;

            mDefaultParameters = new List<IssueTrackerConfigurationParameter>();
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.BASE_URL_KEY, string.Empty, IssueTrackerConfigurationParameterType.String, true));

            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.USER_KEY, string.Empty, IssueTrackerConfigurationParameterType.User, false));

            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.BRANCH_PREFIX_KEY, "scm", IssueTrackerConfigurationParameterType.Advanced, true));

            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.PLASTIC_PHP_KEY, "/plastic.php", IssueTrackerConfigurationParameterType.Hidden, true));

            // The {0} placeholder is filled with the task id in
            // MantisExtension.OpenTaskExternally.
            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.SHOW_BUG_PHP_KEY, "/view.php?id={0}", IssueTrackerConfigurationParameterType.Hidden, true));

            mDefaultParameters.Add(new IssueTrackerConfigurationParameter(
                MantisExtension.ENCODING_KEY, "UTF-8", IssueTrackerConfigurationParameterType.Hidden, true));

            return mDefaultParameters;
        }

        List<IssueTrackerConfigurationParameter> mDefaultParameters;
    }
}
