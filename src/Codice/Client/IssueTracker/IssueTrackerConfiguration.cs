/*
 * Holds a working mode and a list of parameters. The list is copied whenever it comes in or goes
 * out, but the parameter objects inside the copies are shared. Name lookups ignore case and return
 * the first match.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// The settings an extension is built from: its working mode and its parameters.
    /// </summary>
    public class IssueTrackerConfiguration
    {
        public ExtensionWorkingMode WorkingMode { get; set; }

        public IssueTrackerConfigurationParameter[] Parameters
        {
            get { return mParameters.ToArray(); }
            // Copying the given array into a new list means a later change to that array does not
            // reach this configuration. A null array throws here, as the List constructor does.
            set { mParameters = new List<IssueTrackerConfigurationParameter>(value); }
        }

        public IssueTrackerConfiguration()
        {
        }

        public IssueTrackerConfiguration(
            ExtensionWorkingMode workingMode,
            List<IssueTrackerConfigurationParameter> parameters)
        {
            WorkingMode = workingMode;
            mParameters = new List<IssueTrackerConfigurationParameter>(parameters);
        }

        /// <summary>
        /// Changing the returned list does not change this configuration, but changing one of its
        /// parameters does.
        /// </summary>
        public List<IssueTrackerConfigurationParameter> GetAllParameters()
        {
            return new List<IssueTrackerConfigurationParameter>(mParameters);
        }

        IssueTrackerConfigurationParameter GetParameter(string name)
        {
            foreach (IssueTrackerConfigurationParameter parameter in mParameters)
            {
                if (parameter.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return parameter;
            }

            return null;
        }

        /// <summary>
        /// The value of the parameter of that name (ignoring case), or null without one.
        /// </summary>
        public string GetValue(string name)
        {
            IssueTrackerConfigurationParameter parameter = GetParameter(name);
            return parameter == null ? null : parameter.Value;
        }

        /// <summary>
        /// Starts empty, so a configuration built with the parameterless constructor has no
        /// parameters and GetValue returns null for every name.
        /// </summary>
        List<IssueTrackerConfigurationParameter> mParameters =
            new List<IssueTrackerConfigurationParameter>();
    }
}
