/*
 * Builds the working configuration from a list of default parameters. It copies in every stored
 * value whose name matches a default parameter, ignoring case. Stored parameters with no matching
 * default are dropped, and a null stored configuration yields the defaults in SearchUpwards mode.
 * The output list is new, but it holds the same parameter objects as defaultParameters, so those
 * objects receive the stored values.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    public static class IssueTrackerConfigurationValidator
    {
        public static IssueTrackerConfiguration
            UpgradeStoredConfigurationWithDefaultParams(
                IssueTrackerConfiguration storedConfiguration,
                List<IssueTrackerConfigurationParameter> defaultParameters)
        {
            if (storedConfiguration == null)
                return new IssueTrackerConfiguration(ExtensionWorkingMode.SearchUpwards, defaultParameters);

            List<IssueTrackerConfigurationParameter> outputList = new List<IssueTrackerConfigurationParameter>(defaultParameters);

            foreach (IssueTrackerConfigurationParameter param in storedConfiguration.GetAllParameters())
            {
                IssueTrackerConfigurationParameter defaultParameter = GetParameterByName(outputList, param.Name);

                if (defaultParameter == null)
                    continue;

                defaultParameter.Value = param.Value;
            }

            return new IssueTrackerConfiguration(storedConfiguration.WorkingMode, outputList);
        }

        /// <summary>
        /// Returns the first parameter whose name equals name ignoring case, or null when none
        /// does.
        /// </summary>
        static IssueTrackerConfigurationParameter GetParameterByName(
            List<IssueTrackerConfigurationParameter> parameters,
            string name)
        {
            foreach (IssueTrackerConfigurationParameter param in parameters)
            {
                if (param.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return param;
            }
            return null;
        }
    }
}
