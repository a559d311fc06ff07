/*
 * Deserializes the JSON text into a Config and requires url, user and password to be non-empty.
 * Any failure, whether malformed JSON, a JSON null or a missing field, leaves Parse as one
 * exception whose message starts "The config cannot be loaded. Error: " followed by the inner
 * message.
 */
using System;
using Newtonsoft.Json;

namespace JenkinsPlug
{
    internal static class ParseConfig
    {
        internal static Config Parse(string config)
        {
            try
            {
                Config result = JsonConvert.DeserializeObject<Config>(config);

                // DeserializeObject gives null for a JSON null, which is reported as invalid.
                if (result == null)
                    throw new Exception(string.Format("Config file {0} is not valid", config));

                CheckFieldIsNotEmpty("url", result.Url);
                CheckFieldIsNotEmpty("user", result.User);
                CheckFieldIsNotEmpty("password", result.Password);

                return result;
            }
            catch (Exception ex)
            {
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
            // This method throws itself instead of returning the exception, so the error is raised
            // from here.
            throw new Exception(
                string.Format("The field '{0}' must be defined in the config", fieldName));
        }
    }
}
