using System;
using System.IO;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// Lfs-handled lfsconfig file.
    /// </summary>
    public static class ParseLfsConfig
    {
        public const string FILE_NAME = ".lfsconfig";
        private const string URL_KEY = "url";

        /// <summary>
        /// Parses the url in the lfsconfig file.
        /// </summary>
        /// <param name="filePath">The path to the config file.</param>
        /// //<returns>The parsed url. null if no url is found.</returns>
        public static string ParseLfsUrl(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            using(StreamReader reader = new StreamReader(filePath))
            {
                string line;
                while((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // The first "url" line that splits into exactly two parts wins, regardless of
                    // which section it sits in.
                    if (line.StartsWith(URL_KEY))
                    {
                        var components = line.Split("=", StringSplitOptions.RemoveEmptyEntries
                            | StringSplitOptions.TrimEntries);
                        if (components.Length == 2 && components[0] == URL_KEY)
                            return components[1];
                    }
                }
            }

            return null;
        }
    }
}
