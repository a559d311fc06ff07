/*
 * Merges a stored issue tracker configuration onto a list of default parameters. The defaults fix
 * which parameters exist and in what order, stored values replace the matching default values by
 * name, and the stored working mode is kept. With no stored configuration, the defaults are used
 * as given in task-on-branch mode.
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
            {
                return new IssueTrackerConfiguration(
                    ExtensionWorkingMode.TaskOnBranch, defaultParameters);
            }

            // Create copy to not change the stored configuration
            List<IssueTrackerConfigurationParameter> defParameters =
                new List<IssueTrackerConfigurationParameter>(defaultParameters);

            // Names match ignoring case; stored parameters with no default of that name are
            // dropped, and defaults with no stored counterpart keep their default value.
            foreach (IssueTrackerConfigurationParameter parameter in
                storedConfiguration.GetAllParameters())
            {
                IssueTrackerConfigurationParameter paramToChange = GetParameterByName(
                    defParameters, parameter.Name);

                if (paramToChange == null)
                    continue;

                paramToChange.Value = parameter.Value;
            }

            return new IssueTrackerConfiguration(storedConfiguration.WorkingMode, defParameters);
        }

        /// <summary>
        /// Returns the first parameter whose name matches ignoring case, or null.
        /// </summary>
        static IssueTrackerConfigurationParameter GetParameterByName(
            List<IssueTrackerConfigurationParameter> parameters, string name)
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
