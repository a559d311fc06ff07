/*
 * Turns a JSON string into the email plug's Config, reading booleans through
 * BooleanConfigFieldJsonConverter, and requires smtpServer and sender to be non-empty. Any
 * failure, in parsing or in a check, ends as one exception that carries the fixed prefix and the
 * inner message.
 */
using System;

using Newtonsoft.Json;

namespace EmailPlug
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
                Config result = JsonConvert.DeserializeObject<Config>(
                    config, new Codice.CM.Server.Devops.BooleanConfigFieldJsonConverter());

                if (result == null)
                    throw new Exception(string.Format("Config '{0}' is not valid", config));

                // Only these two fields are checked; Port keeps 25 when the JSON omits it.
                CheckFieldIsNotEmpty("smtpServer", result.SmtpServer);
                CheckFieldIsNotEmpty("sender", result.Sender);

                return result;
            }
            catch (Exception ex)
            {
                // Only the message survives; the inner exception and its stack trace are not
                // attached.
                throw new Exception("The config cannot be loaded. Error: " + ex.Message);
            }
        }

        static void CheckFieldIsNotEmpty(string fieldName, string fieldValue)
        {
            if (!string.IsNullOrEmpty(fieldValue))
                return;

            throw new Exception(
                string.Format("The field '{0}' must be defined in the config", fieldName));
        }
    }
}
