using System;

namespace Codice.CM.Server
{
    /// <summary>
    /// The server path of a revision spec may ask for a case-insensitive match by carrying the
    /// "ic:" prefix, e.g. "ic:/src/Main.cs". The clean path is the path without it.
    /// </summary>
    internal static class IgnoreCaseRevSpecPath
    {
        internal static bool IsIgnoreCasePath(string path)
        {
            return path != null &&
                path.StartsWith(IGNORE_CASE_PREFIX, StringComparison.Ordinal);
        }

        internal static string CleanIgnoreCasePath(string path)
        {
            if (!IsIgnoreCasePath(path))
                return path;

            return path.Substring(IGNORE_CASE_PREFIX.Length);
        }

        const string IGNORE_CASE_PREFIX = "ic:";
    }
}
