/*
 * Turns JSON text into a Config and rejects it unless the URL, user and password are all
 * non-empty. Every failure, including JSON syntax errors and missing fields, comes out as a plain
 * Exception whose message starts with a fixed prefix.
 */
using Newtonsoft.Json;
using System;

namespace PolarionPlug
{
    internal class ParseConfig
    {
        internal static Config Parse(string config)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Config>(config);

                // JSON text such as null gives a null result rather than an exception, so this
                // check turns it into an error.
                if (result == null)
                {
                    throw new Exception(string.Format("Config '{0}' is not valid", config));
                }

                CheckFieldIsNotEmpty("serverUrl", result.Url);
                CheckFieldIsNotEmpty("user", result.User);
                CheckFieldIsNotEmpty("password", result.Password);

                return result;
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, so the original exception type and stack trace
                // do not reach the caller.
                throw new Exception("The config cannot be loaded. Error: " + ex.Message);
            }
        }

        #region PRIVATE_METHODS

        private static void CheckFieldIsNotEmpty(string fieldName, string fieldValue)
        {
            if (!string.IsNullOrEmpty(fieldValue))
            {
                return;
            }

            throw BuildFieldNotDefinedException(fieldName);
        }

        private static Exception BuildFieldNotDefinedException(string fieldName)
        {
            throw new Exception(string.Format("The field '{0}' must be defined in the config", fieldName));
        }

        #endregion
    }
}
