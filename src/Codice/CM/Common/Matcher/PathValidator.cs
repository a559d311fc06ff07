/*
 * Tells whether a slice of rule text is a literal path, file name or extension, which is how
 * RuleExtractor separates plain rules from wildcard ones. The platform's invalid path or file name
 * characters are widened with '*' and '?', plus '/' for names, so any wildcard, and for names any
 * separator, fails the check. Each character array is built on first use and then kept for the
 * instance's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Matcher
{
    public class PathValidator
    {
        char[] mInvalidPathChars = null;
        char[] mInvalidNameChars = null;
        char[] mInvalidExtensionChars = null;

        /// <summary>
        /// Checks from start to the end of the string.
        /// </summary>
        public bool IsValidPath(
            string rule,
            int start)
        {
            return IsValidPath(
                rule, start, rule.Length - start);
        }

        public bool IsValidName(
            string rule,
            int start)
        {
            return IsValidName(
                rule, start, rule.Length - start);
        }

        internal bool IsValidPath(
            string rule,
            int start,
            int count)
        {
            // IndexOfAny returns -1 when none of the characters in the count-long window from
            // start is invalid.
            return rule.IndexOfAny(GetInvalidPathChars(), start, count) == -1;
        }

        internal bool IsValidName(
            string rule,
            int start,
            int count)
        {
            return rule.IndexOfAny(GetInvalidNameChars(), start, count) == -1;
        }

        internal bool IsValidExtension(
            string rule, 
            int start)
        {
            return rule.IndexOfAny(GetInvalidExtensionChars(), start) == -1;
        }

        /// <summary>
        /// Adding '/' makes a name check reject anything spanning more than one path segment.
        /// </summary>
        char[] GetInvalidNameChars()
        {
            if (mInvalidNameChars == null)
            {
                List<char> invalidFileNameChars = new List<char>(Path.GetInvalidFileNameChars());
                if (!invalidFileNameChars.Contains('*'))
                    invalidFileNameChars.Add('*');
                if (!invalidFileNameChars.Contains('?'))
                    invalidFileNameChars.Add('?');
                if (!invalidFileNameChars.Contains('/'))
                    invalidFileNameChars.Add('/');

                invalidFileNameChars.Reverse();
                mInvalidNameChars = invalidFileNameChars.ToArray();
            }

            return mInvalidNameChars;
        }

        char[] GetInvalidPathChars()
        {
            if (mInvalidPathChars == null)
            {
                List<char> invalidPathChars = new List<char>(Path.GetInvalidPathChars());
                if (!invalidPathChars.Contains('*'))
                    invalidPathChars.Add('*');
                if (!invalidPathChars.Contains('?'))
                    invalidPathChars.Add('?');

                invalidPathChars.Reverse();
                mInvalidPathChars = invalidPathChars.ToArray();
            }

            return mInvalidPathChars;
        }

        /// <summary>
        /// Validation is called just past an extension's leading dot, so the extra '.' here rejects
        /// a second dot: '*.tar.gz' checks 'tar.gz' and fails.
        /// </summary>
        char[] GetInvalidExtensionChars()
        {
            if (mInvalidExtensionChars == null)
            {
                char[] invalidFileNameChars = GetInvalidNameChars();
                mInvalidExtensionChars = new char[invalidFileNameChars.Length + 1];

                // leading '.' is valid in extension, but not valid in name.
                // '.' is < '/', so add it first.
                mInvalidExtensionChars[0] = '.';

                Array.Copy(invalidFileNameChars, 0, mInvalidExtensionChars, 1, invalidFileNameChars.Length);
            }

            return mInvalidExtensionChars;
        }
    }
}
