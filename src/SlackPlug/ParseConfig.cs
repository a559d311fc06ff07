/*
 * Parses the plug's JSON settings into a Config and requires a non-empty SlackToken before
 * returning it.
 */
using System;

using Newtonsoft.Json;

namespace SlackPlug
{
    internal static class ParseConfig
    {
        /// <summary>
        /// Every failure is rethrown with the same prefix, as the other plugs do.
        /// </summary>
        internal static Config Parse(string config)
        {
            try
            {
                Config result = JsonConvert.DeserializeObject<Config>(config);

                // A JSON literal such as null deserializes to no object, so the raw text is
                // reported.
                if (result == null)
                    throw new Exception(string.Format("Config '{0}' is not valid", config));

                if (string.IsNullOrEmpty(result.SlackToken))
                    throw new Exception("The field 'slackToken' must be defined in the config");

                return result;
            }
            catch (Exception ex)
            {
                // Only the message is kept, whether it came from a JSON syntax error or the checks
                // above.
                throw new Exception("The config cannot be loaded. Error: " + ex.Message);
            }
        }
    }
}
