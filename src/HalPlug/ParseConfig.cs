/*
 * Turns a JSON string into a Config and rejects it unless the required fields are set.
 * Deserialization uses Newtonsoft.Json with a boolean field converter. After that, each required
 * string must be non-null and non-empty and each required int must be non-zero. Any failure,
 * including a null result or a JSON error, is rethrown as one new Exception. Its message prefixes
 * only the original message, so the inner exception and its stack trace are not kept.
 */
using System;

namespace HalPlug
{
    internal static class ParseConfig
    {
        internal static Config Parse(string config)
        {
            try
            {
                Config result = Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(
                    config, new Codice.CM.Server.Devops.BooleanConfigFieldJsonConverter());

                // DeserializeObject yields null for a JSON literal null, so this turns that input
                // into an error instead of returning null.
                if (result == null)
                    throw new Exception(string.Format("Config '{0}' is not valid", config));

                CheckFieldIsNotEmpty("halServer", result.HalServer);
                CheckFieldIsNotEmpty("halServerExe", result.HalServerExe);
                CheckFieldIsNotEmpty("loggerUrl", result.LoggerUrl);
                // The int checks treat 0 as missing, so an explicit 0 in the JSON is rejected like
                // an absent field, while negative values pass.
                CheckFieldIsNotEmpty("checkConnectionMaxRetries", result.CheckConnectionMaxRetries);
                CheckFieldIsNotEmpty("checkConnectionRetryWaitMilliseconds", result.CheckConnectionRetryWaitMilliseconds);
                CheckFieldIsNotEmpty("maxTestsFailuresThreshold", result.MaxTestsFailuresThreshold);
                CheckFieldIsNotEmpty("defaultHardRetriesForTaskTests", result.DefaultHardRetriesForTaskTests);
                CheckFieldIsNotEmpty("defaultHardRetriesForReleaseTests", result.DefaultHardRetriesForReleaseTests);
                CheckFieldIsNotEmpty("minFreeSpaceRequiredAuxFolderMegaBytes", result.MinFreeSpaceRequiredAuxFolderMegaBytes);
                CheckFieldIsNotEmpty("minFreeSpaceRequiredServerReleaseFolderMegaBytes", result.MinFreeSpaceRequiredServerReleaseFolderMegaBytes);
                CheckFieldIsNotEmpty("plasticCliExe", result.PlasticCliExe);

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

        /// <summary>
        /// Zero is the int default, so it is what a field absent from the JSON ends up as.
        /// </summary>
        static void CheckFieldIsNotEmpty(string fieldName, int fieldValue)
        {
            if (fieldValue != 0)
                return;

            throw BuildFieldNotDefinedException(fieldName);
        }

        static Exception BuildFieldNotDefinedException(string fieldName)
        {
            throw new Exception(string.Format(
                "The field '{0}' must be defined in the config", fieldName));
        }
    }
}
