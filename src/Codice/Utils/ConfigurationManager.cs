using System;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// Reads "key=value" lines from a settings file beside the program (blank lines and lines
    /// starting with '#' are skipped). A missing file or key gives an empty string.
    /// </summary>
    public static class ConfigurationManager
    {
        public static string GetEntry(string confFile, string key)
        {
            string path = Path.Combine(ApplicationLocation.GetAppPath(), confFile);

            if (!File.Exists(path))
                return string.Empty;

            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();

                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;

                int separator = trimmed.IndexOf('=');
                if (separator <= 0)
                    continue;

                if (!string.Equals(trimmed.Substring(0, separator).Trim(), key,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                return trimmed.Substring(separator + 1).Trim();
            }

            return string.Empty;
        }
    }
}
