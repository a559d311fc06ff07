/*
 * Decides whether a secured path rule covers a given path. The constructor normalizes the rule
 * once. A trailing '$' means exact match only. Rules not starting with '/' are relative and match
 * as a substring anywhere in the path. Absolute rules match the same path or anything under it.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    public class SecuredPath
    {
        public SecuredPath(SecuredPathInfo securedPathInfo)
        {
            mPath = securedPathInfo.Path;

            // For example, "/src$" becomes "/src" with exact-only set. An empty rule path throws
            // IndexOutOfRangeException here, and so does a rule that is only "$", on the next
            // check.
            mbExactOnly = mPath[mPath.Length - 1] == PATH_TERMINATOR;
            if (mbExactOnly)
                mPath = mPath.Substring(0, mPath.Length - 1);

            // With "/src" this becomes "/src/", so "/src/a.cs" matches but "/srcfoo" does not.
            mPathEndedInSlash = mPath;
            if (mPath[mPath.Length - 1] != '/')
                mPathEndedInSlash = mPath + "/";

            // Decided after stripping '$', so "bin$" is relative.
            mbRelativePath = !mPath.StartsWith("/");
        }

        public bool AppliesToPath(bool bIgnoreCase, string path)
        {
            if (mbRelativePath)
                return AppliesToPathRelative(bIgnoreCase, path);

            return AppliesToPathAbsolute(bIgnoreCase, path);
        }

        bool AppliesToPathAbsolute(bool bIgnoreCase, string path)
        {
            StringComparison comparison =
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            if (string.Compare(mPath, path, comparison) == 0)
                return true;

            if (mbExactOnly)
                return false;

            return path.StartsWith(mPathEndedInSlash, comparison);
        }

        bool AppliesToPathRelative(bool bIgnoreCase, string path)
        {
            StringComparison comparison =
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // Any occurrence counts, so "bin" matches both "/a/bin/x" and "/a/binary". The '$'
            // marker has no effect on relative rules.
            return path.IndexOf(mPath, comparison) != -1;
        }

        string mPath;
        string mPathEndedInSlash;

        bool mbRelativePath;
        bool mbExactOnly;

        const char PATH_TERMINATOR = '$';
    }
}
