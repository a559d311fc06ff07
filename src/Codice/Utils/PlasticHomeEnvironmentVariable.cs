/*
 * Reads PLASTIC_HOME from the process, then the user, then the machine environment, and returns
 * the first value that is not empty. The machine value is returned as it is, even when it is null
 * or empty.
 */
using System;
namespace Codice.Utils
{
    public static class PlasticHomeEnvironmentVariable
    {
        public static string GetValue()
        {
            string result = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Process);

            if (!string.IsNullOrEmpty(result))
                return result;

            result = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.User);

            if (!string.IsNullOrEmpty(result))
                return result;

            return Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Machine);
        }

        const string PLASTIC_HOME = "PLASTIC_HOME";
    }
}
