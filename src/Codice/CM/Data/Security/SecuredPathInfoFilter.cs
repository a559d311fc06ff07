/*
 * Selects secured path entries from a list, skipping null entries and keeping list order.
 * GetSecuredPaths keeps entries whose stored path equals the given one and whose tag matches. The
 * GetRelatedSecuredPaths overloads keep entries that apply to a branch. One of them also requires
 * that the path be covered under SecuredPath's exact, prefix or substring rules. An entry with no
 * branch ids applies to every branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    public static class SecuredPathInfoFilter
    {
        public static List<SecuredPathInfo> GetSecuredPaths(
            string path,
            string tag,
            bool bIgnoreCase,
            IList<SecuredPathInfo> allSecuredPaths)
        {
            StringComparison comparison =
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            List<SecuredPathInfo> securedPaths = new List<SecuredPathInfo>();
            foreach (SecuredPathInfo current in allSecuredPaths)
            {
                if (current == null)
                    continue;

                if (!IsTagMatch(current, tag))
                    continue;

                // Plain equality against the stored text, with no '$' or prefix handling, so
                // "/src" does not match a stored "/src$".
                if (!path.Equals(current.Path, comparison))
                    continue;

                securedPaths.Add(current);
            }

            return securedPaths;
        }

        public static List<SecuredPathInfo> GetRelatedSecuredPaths(
            long brId, bool bIgnoreCase, string path, IList<SecuredPathInfo> allSecuredPaths)
        {
            List<SecuredPathInfo> securedPaths = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo current in allSecuredPaths)
            {
                if (current == null)
                    continue;

                if (!AppliesToBranch(current, brId))
                    continue;

                if (!AppliesToPath(current, bIgnoreCase, path))
                    continue;

                securedPaths.Add(current);
            }

            return securedPaths;
        }

        public static List<SecuredPathInfo> GetRelatedSecuredPaths(
            long brId, IList<SecuredPathInfo> allSecuredPaths)
        {
            List<SecuredPathInfo> securedPaths = new List<SecuredPathInfo>();
            foreach (SecuredPathInfo current in allSecuredPaths)
            {
                if (current == null)
                    continue;

                if (!AppliesToBranch(current, brId))
                    continue;

                securedPaths.Add(current);
            }

            return securedPaths;
        }

        static bool AppliesToPath(SecuredPathInfo info, bool bIgnoreCase, string path)
        {
            // A new SecuredPath is built for each entry on every call, so the rule text is
            // normalized again each time.
            SecuredPath securedPath = new SecuredPath(info);
            return securedPath.AppliesToPath(bIgnoreCase, path);
        }

        static bool AppliesToBranch(SecuredPathInfo securedPathInfo, long brId)
        {
            // For example, with BrIds {3, 7}, branch 7 applies and branch 5 does not. A null or
            // empty array applies to all branches.
            if (securedPathInfo.BrIds == null || securedPathInfo.BrIds.Length == 0)
                return true;

            foreach (long brIdToApply in securedPathInfo.BrIds)
            {
                if (brIdToApply == brId)
                    return true;
            }

            return false;
        }

        static bool IsTagMatch(SecuredPathInfo info, string tagToMatch)
        {
            // A null or empty tag accepts every entry. Otherwise the comparison is ordinal and
            // case-sensitive, and an entry with a null Tag throws NullReferenceException.
            if (string.IsNullOrEmpty(tagToMatch))
                return true;

            return info.Tag.Equals(tagToMatch);
        }
    }
}
