using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// The folders where archived revision data (bucket files) is looked for: one folder a line
    /// in externaldata.conf. Empty lines and lines starting with '#' are skipped.
    /// </summary>
    public static class ExternalDataConfiguration
    {
        /// <summary>
        /// A missing file gives no locations.
        /// </summary>
        public static List<string> GetExternalDataLocations(string configurationFilePath)
        {
            List<string> result = new List<string>();

            if (!File.Exists(configurationFilePath))
                return result;

            foreach (string line in File.ReadAllLines(configurationFilePath))
            {
                string location = line.Trim();

                if (location.Length == 0 || location.StartsWith("#"))
                    continue;

                result.Add(location);
            }

            return result;
        }
    }
}
