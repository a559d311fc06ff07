/*
 * Plain message types carry project keys, task numbers, field names and release data. ParseConfig
 * turns a JSON string into a Config, requiring non-empty URL, user and password. JiraStatusValue
 * splits a status string on "::" into a status and an optional resolution.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace JiraPlug
{
    public class GetIssueUrlMessage
    {
        /// <summary>
        /// Fields default to null, and nothing shown here validates them.
        /// </summary>
        public string ProjectKey = null;
        public string TaskNumber = null;
    }

    public class GetIssueFieldValueMessage
    {
        public string ProjectKey = null;
        public string TaskNumber = null;
        public string FieldName = null;
    }
    public class SetIssueFieldValueMessage
    {
        public string ProjectKey = null;
        public string TaskNumber = null;
        public string FieldName = null;
        public string NewValue = null;
    }

    public class CreateReleaseMessage
    {
        public string ReleaseName = null;
        public string ReleaseComment = null;
        public string ProjectKey = null;
        public List<string> TaskNumbers = null;
    }

    public class GetReleaseTasksMessage
    {
        public string ProjectKey = null;
        public string ReleaseName = null;
    }

    internal class ParseConfig
    {
        internal static Config Parse(string config)
        {
            try
            {
                // A JSON literal null deserializes to null, which the next check turns into an
                // error.
                Config parsedConfig = JsonConvert.DeserializeObject<Config>(config);

                if (parsedConfig == null)
                    throw new Exception(string.Format("Config '{0}' is not valid", config));

                // The checks run in this order, so only the first missing field is reported; the
                // names given are the JSON field names.
                CheckFieldIsNotEmpty("serverUrl", parsedConfig.Url);
                CheckFieldIsNotEmpty("user", parsedConfig.User);
                CheckFieldIsNotEmpty("password", parsedConfig.Password);

                return parsedConfig;
            }
            catch (Exception ex)
            {
                // Every failure, including the ones raised above, is rewrapped under this prefix;
                // only ex.Message survives, not the original type or stack.
                throw new Exception("The config cannot be loaded. Error: " + ex.Message);
            }
        }

        static void CheckFieldIsNotEmpty(string fieldName, string fieldValue)
        {
            if (!string.IsNullOrEmpty(fieldValue))
                return;

            throw BuildFieldNotDefinedException(fieldName);
        }

        static Exception BuildFieldNotDefinedException(string fieldName)
        {
            // The exception is thrown here rather than returned, so it propagates straight out of
            // CheckFieldIsNotEmpty.
            throw new Exception(
                string.Format("The field '{0}' must be defined in the config", fieldName));
        }
    }
}

namespace JiraPlug.Api
{
    internal class JiraStatusValue
    {
        internal readonly string Status;
        internal readonly string Resolution;

        private const string RESOLUTION_SEPARATOR = "::";

        internal JiraStatusValue(string status, string resolution)
        {
            Status = status;
            Resolution = resolution;
        }

        internal static JiraStatusValue Parse(string value)
        {
            // Only the first "::" splits; value must not be null or IndexOf throws.
            int separatorIndex = value.IndexOf(RESOLUTION_SEPARATOR, StringComparison.Ordinal);
            if (separatorIndex < 0)
                return new JiraStatusValue(value, null);

            string status = value.Substring(0, separatorIndex).Trim();
            // "Done :: Fixed" gives status "Done" and resolution "Fixed"; "Done::" leaves an empty
            // resolution, stored as null.
            string resolution = value.Substring(separatorIndex + RESOLUTION_SEPARATOR.Length).Trim();

            return new JiraStatusValue(
                status,
                resolution.Length == 0 ? null : resolution);
        }
    }
}
