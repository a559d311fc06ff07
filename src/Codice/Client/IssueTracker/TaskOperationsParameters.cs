using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Builds an extension configuration from the parameters a DevOps plug passes in: each
    /// default parameter takes the value given under its own name or, failing that, under its
    /// alternative name (both ignoring case); else it keeps its default value.
    /// </summary>
    public static class TaskOperationsParameters
    {
        public static IssueTrackerConfiguration Combine(
            List<IssueTrackerConfigurationParameter> parameters,
            List<IssueTrackerConfigurationParameter> defaultParameters,
            Dictionary<string, string> alternativeNames)
        {
            List<IssueTrackerConfigurationParameter> result =
                new List<IssueTrackerConfigurationParameter>();

            foreach (IssueTrackerConfigurationParameter defaultParameter in defaultParameters)
            {
                string value = FindValue(parameters, defaultParameter.Name);

                string alternativeName;
                if (value == null &&
                    alternativeNames.TryGetValue(defaultParameter.Name, out alternativeName))
                    value = FindValue(parameters, alternativeName);

                result.Add(new IssueTrackerConfigurationParameter(
                    defaultParameter.Name,
                    value ?? defaultParameter.Value,
                    defaultParameter.Type,
                    defaultParameter.IsGlobal));
            }

            return new IssueTrackerConfiguration(ExtensionWorkingMode.TaskOnBranch, result);
        }

        static string FindValue(List<IssueTrackerConfigurationParameter> parameters, string name)
        {
            if (parameters == null)
                return null;

            foreach (IssueTrackerConfigurationParameter parameter in parameters)
            {
                if (parameter.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value;
            }

            return null;
        }
    }
}
