using System;
using System.Text.RegularExpressions;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Version string samples: 
    /// "1.7.0_65", "1.8.0_40-ea", "9-ea", "9", "9.0.1"
    /// </summary>
    public static class JavaVersionParser
    {
        /// <summary>
        /// Returns a version number compatible with a comparison operator.
        /// E.g:
        ///  - For "1.7.0_65" returns 7
        ///  - For "1.8.0_40-ea" returns 8
        ///  - For "9-ea" returns 9
        ///  - For "9" returns 9
        ///  - For "9.0.1" returns 9
        /// Returns -1 in case of parsing errors.
        /// </summary>
        /// <param name="javaVersionOutput">The text returned by "java -version"</param>
        public static int ParseVersion(string javaVersionOutput)
        {
            // Null or empty output has no version to find.
            if (string.IsNullOrEmpty(javaVersionOutput))
            {
                return -1;
            }

            string[] lines = javaVersionOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            // The first line that holds a quoted version decides the result. Later lines are
            // ignored.
            foreach (string line in lines)
            {
                string versionLine = TryExtractVersion(line);

                if (!string.IsNullOrEmpty(versionLine))
                {
                    return ParseVersionLine(versionLine);
                }
            }

            return -1;
        }

        /// <summary>
        /// Captures the digits after a double quote, either a single number or groups of two dotted
        /// parts, when followed by '_', '-' or a closing quote. For "1.8.0_40" it captures "1.8.0".
        /// Returns an empty string when nothing matches.
        /// </summary>
        private static string TryExtractVersion(string line)
        {
            var r = new Regex("\"(?<version>[0-9]+(\\.[0-9]+\\.[0-9]+)*)(?=_|-|\")");
            Match m = r.Match(line);

            return m.Groups["version"].ToString();
        }

        private static int ParseVersionLine(string versionLine)
        {
            if (!versionLine.Contains("."))
            {
                // Cases like version "9-ea" and "9" should be parsed as "9.0.0"
                // so that it can be used successfully with Version.Parse.
                versionLine += ".0.0";
            }

            if (!Version.TryParse(versionLine, out Version javaVersion))
            {
                return -1;
            }

            // Previous Java versions used a numbering system like: 1.8, 1.9, 2.0.
            // Newer versions use this numbering: 9, 10, 11, 12
            // Consider the minor version for previous versions and the major 
            // version in case of newer versions.
            if (javaVersion.Major != 1)
            {
                return javaVersion.Major;
            }

            // For "1.8.0" Major is 1, so the result is the minor number 8.
            return javaVersion.Minor; // The version number we're after
        }
    }
}
