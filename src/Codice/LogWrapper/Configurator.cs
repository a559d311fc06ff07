/*
 * Static entry points that configure logging from a file path; they do nothing if the file does
 * not exist and otherwise hand the path, and any custom properties, to NetLogger.
 */
using System.Collections.Generic;
using System.IO;

using log4net;

namespace Codice.LogWrapper
{
    public class Configurator
    {
        /// <summary>
        /// The private constructor prevents instances of this class.
        /// </summary>
        private Configurator()
        {
        }

        public static void Configure(string path)
        {
            if (!File.Exists(path))
                return;

            NetLogger.Configure(path);
        }

        public static void ConfigureAndWatch(string path)
        {
            if (!File.Exists(path))
                return;

            NetLogger.ConfigureAndWatch(path);
        }

        public static void ConfigureAndWatchWithCustomProperties(
            string path,
            Dictionary<string, string> customLogProperties)
        {
            if (!File.Exists(path))
                return;

            NetLogger.ConfigureAndWatchWithCustomProperties(path, customLogProperties);
        }
    }
}
