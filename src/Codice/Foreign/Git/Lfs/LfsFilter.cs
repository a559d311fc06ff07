using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// Lfs-handled files
    /// </summary>
    public static class LfsFilter
    {
        /// <summary>
        /// Fill lfs off/on .gitattribute list
        /// </summary>
        public static void SetLfsFilterFromFile(string filePath)
        {
            // A missing file returns before clearing, so the sets loaded earlier stay in effect.
            if (!File.Exists(filePath))
                return;

            mExtensions.Clear();
            mFileNames.Clear();
            string[] gitentries = File.ReadAllLines(filePath);
            foreach(string gitentry in gitentries )
            {
                if (gitentry.Trim().StartsWith("#") )
                   continue;

                if (gitentry.Contains(" filter=lfs"))
                {
                    if (gitentry.StartsWith("*."))
                    {
                        // Example: "*.psd filter=lfs" yields ".psd", keeping the dot so it
                        // compares equal to Path.GetExtension output.
                        mExtensions.Add(gitentry.Substring(
                            1, gitentry.IndexOf(" ") - 1));
                        continue;
                    }

                    if (gitentry.StartsWith("**/"))
                    {
                        string name = gitentry.Substring(
                            3, gitentry.IndexOf(" ") - 3);

                        if (!name.Contains("/") && !name.Contains("*"))
                        {
                            mFileNames.Add(name);
                            continue;
                        }
                    }

                    mLog.WarnFormat("The .gitattributes entry {0} was ignored.", gitentry);
                }
            }
        }

        /// <summary>
        /// Matches il extension is lfs handled
        /// </summary>
        internal static bool Matches(string fileName)
        {
            // The name set is compared against the whole argument, while the extension check uses
            // only its final extension.
            if (mFileNames.Contains(fileName))
                return true;

            return mExtensions.Contains(
                Path.GetExtension(fileName));
        }

        static HashSet<string> mExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> mFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
