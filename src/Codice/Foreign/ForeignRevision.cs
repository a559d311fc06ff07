/*
 * Helpers for revision strings: one parses a revision as a decimal int, and the other treats null,
 * empty and NO_REVISION alike as no revision.
 */
using System;

namespace Codice.Foreign
{
    public static class ForeignRevision
    {
        public static int GetIntValue(string rev)
        {
            int result;
            // "12" gives 12. Null or non-numeric input throws.
            if (!int.TryParse(rev, out result))
                throw new Exception(string.Format("The foreign revision '{0}' cannot converted to an int value", rev));

            return result;
        }

        public static bool IsNullOrEmpty(string rev)
        {
            return string.IsNullOrEmpty(rev) || rev == NO_REVISION;
        }

        public static string NO_REVISION = "0000000000000000000000000000000000000000";
    }
}
