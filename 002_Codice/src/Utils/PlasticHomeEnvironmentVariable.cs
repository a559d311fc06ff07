/*
 * Resolves the PLASTIC_HOME environment variable by checking the process scope first, then the
 * user scope, then the machine scope, and returns the first non-empty value. The machine lookup is
 * returned as it comes back, so the result can still be null or empty.
 */
using System;

namespace Codice.Utils
{
    public static class PlasticHomeEnvironmentVariable
    {
        const string PLASTIC_HOME = "PLASTIC_HOME";

        public static string GetValue()
        {
            string plcHome = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Process);

            if (!string.IsNullOrEmpty(plcHome))
                return plcHome;

            plcHome = Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.User);

            if (!string.IsNullOrEmpty(plcHome))
                return plcHome;

            return Environment.GetEnvironmentVariable(
                PLASTIC_HOME, EnvironmentVariableTarget.Machine);
        }
    }
}
