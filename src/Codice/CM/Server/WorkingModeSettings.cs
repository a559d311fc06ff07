/*
 * Reads and writes the working-mode settings text of server configuration, a semicolon-separated
 * list of flags. Two queries report whether a given flag is present. ToString builds the text from
 * two booleans in a fixed order, so text it produces is recognized by both queries.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Configuration;

namespace Codice.CM.Server
{
    public static class WorkingModeSettings
    {
        public static bool IsUsingMixedUPGroupsAuthentication(ServerConfigData data)
        {
            return HasWorkingModeSetting(data, INCLUDE_UP_AUTH_SETTINGS);
        }

        public static bool HasToExcludeGroupsFromMainWorkingMode(ServerConfigData data)
        {
            return HasWorkingModeSetting(data, EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE);
        }

        /// <summary>
        /// Both true gives "add_up;skip_groups", only the second gives "skip_groups", and neither
        /// gives an empty string.
        /// </summary>
        public static string ToString(
            bool useMixedUPGroupsAuthentication,
            bool excludeGroupsFromMainWorkingMode)
        {
            if (!useMixedUPGroupsAuthentication && !excludeGroupsFromMainWorkingMode)
                return string.Empty;

            List<string> workingModeSettings = new List<string>();

            if (useMixedUPGroupsAuthentication)
                workingModeSettings.Add(INCLUDE_UP_AUTH_SETTINGS);

            if (excludeGroupsFromMainWorkingMode)
                workingModeSettings.Add(EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE);

            return string.Join(
                WORKING_MODE_SETTINGS_SEPARATOR.ToString(), workingModeSettings);
        }

        /// <summary>
        /// The stored text is lowercased, so ADD_UP also matches. Items are compared exactly, so
        /// "add_up; skip_groups" yields " skip_groups", which does not match because of the leading
        /// space. A null setting counts as absent.
        /// </summary>
        static bool HasWorkingModeSetting(ServerConfigData data, string targetSetting)
        {
            if (data.WorkingModeSettings == null)
                return false;

            string currentSettings = data.WorkingModeSettings.ToLower();

            string[] settings = currentSettings.Split(WORKING_MODE_SETTINGS_SEPARATOR);

            foreach (string setting in settings)
            {
                if (setting == targetSetting)
                    return true;
            }

            return false;
        }

        const char WORKING_MODE_SETTINGS_SEPARATOR = ';';
        const string INCLUDE_UP_AUTH_SETTINGS = "add_up";
        const string EXCLUDE_GROUPS_FROM_MAIN_WORKING_MODE = "skip_groups";
    }
}
