/*
 * Merges a stored issue tracker configuration onto a list of default parameters, so the result
 * carries the default parameter set, with stored values copied over by case-insensitive name match
 * and the stored working mode kept.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    public static class IssueTrackerConfigurationValidator
    {
        public static IssueTrackerConfiguration UpgradeStoredConfigurationWithDefaultParams(
            IssueTrackerConfiguration storedConfiguration,
            List<IssueTrackerConfigurationParameter> defaultParameters)
        {
            if (storedConfiguration == null)
                return new IssueTrackerConfiguration(
                    ExtensionWorkingMode.TaskOnBranch,
                    defaultParameters);

            // The list is new but holds the same parameter objects as defaultParameters, so
            // assigning Value below also changes the caller's default entries.
            List<IssueTrackerConfigurationParameter> upgradedParameters =
                new List<IssueTrackerConfigurationParameter>(defaultParameters);

            foreach (IssueTrackerConfigurationParameter storedParameter in
                     storedConfiguration.GetAllParameters())
            {
                IssueTrackerConfigurationParameter defaultParameter =
                    GetParameterByName(upgradedParameters, storedParameter.Name);

                // Stored parameters with no default counterpart are dropped; defaults with no
                // stored counterpart keep their default value.
                if (defaultParameter == null)
                    continue;

                defaultParameter.Value = storedParameter.Value;
            }

            return new IssueTrackerConfiguration(
                storedConfiguration.WorkingMode,
                upgradedParameters);
        }

        /// <summary>
        /// Linear search returning the first parameter whose name matches ignoring case, or null.
        /// </summary>
        static IssueTrackerConfigurationParameter GetParameterByName(
            List<IssueTrackerConfigurationParameter> parameters, string name)
        {
            foreach (IssueTrackerConfigurationParameter parameter in parameters)
            {
                if (parameter.Name.Equals(name,
                        StringComparison.OrdinalIgnoreCase))
                    return parameter;
            }
            return null;
        }
    }
}
