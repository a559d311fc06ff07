using System;
using System.Collections.Generic;

namespace Codice.CM.ConfigureHelper
{
    /// <summary>
    /// The --name=value options of the configure command line. Anything that is not such an
    /// option is not counted; the value is everything after the first '='.
    /// </summary>
    public class ConfigureArgs
    {
        public static ConfigureArgs BuildFromCla(string[] args)
        {
            ConfigureArgs result = new ConfigureArgs();

            if (args == null)
                return result;

            foreach (string arg in args)
            {
                if (arg == null || !arg.StartsWith(OPTION_PREFIX, StringComparison.Ordinal))
                    continue;

                int separator = arg.IndexOf('=');

                if (separator <= OPTION_PREFIX.Length)
                    continue;

                string name = arg.Substring(OPTION_PREFIX.Length, separator - OPTION_PREFIX.Length);
                result.mValues[name] = arg.Substring(separator + 1);
            }

            return result;
        }

        public int Count
        {
            get { return mValues.Count; }
        }

        /// <summary>
        /// Null when the option was not given.
        /// </summary>
        public string Get(string name)
        {
            string result;
            mValues.TryGetValue(name, out result);
            return result;
        }

        const string OPTION_PREFIX = "--";

        readonly Dictionary<string, string> mValues =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
