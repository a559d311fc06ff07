/*
 * Static helpers that find characters and line breaks in source text, mostly in the ASCII source
 * of a ClangSharp translation unit. FindOutsideCommentsInRange scans a range backward, using
 * LastIndexOf to jump to each candidate and CommentsChecker to skip candidates inside comments.
 * FindBraces pairs the first '{' with the '}' that balances it. The line helpers walk to a line
 * break and treat "\r\n" as one two-character break.
 */
using System;

namespace Codice.CM.SemanticMerge
{
    internal class CharacterFinder
    {
        /// <summary>
        /// Every search here returns this when nothing is found. It equals the -1 that
        /// string.LastIndexOf returns, so LastIndexOf results pass through unchanged.
        /// </summary>
        internal const int NOT_FOUND = -1;
        internal static bool IsOutsideCommentsInRange(ClangSharp.TranslationUnit translationUnit, int start, int end, params char[] characters)
        {
            int index = FindOutsideCommentsInRange(translationUnit, start, end, characters);
            return index != NOT_FOUND;
        }

        internal static int FindOutsideCommentsInRange(ClangSharp.TranslationUnit translationUnit, int start, int end, params char[] characters)
        {
            // The range is half-open: start is included and end is not. The loop variable is set
            // to each match and then decremented, so the next search begins just before a match
            // that lies in a comment. E.g. with start 10 and end 20, the first search covers 19
            // down to 10; if the match at 15 is in a comment, the next search covers 14 down to
            // 10.
            for (int i = end - 1; i >= start; i--)
            {
                // This counts from i back to start inclusive, which is the count a backward
                // LastIndexOf expects.
                int length = i - start + 1;
                i = LastIndexOf(translationUnit, i, length, characters);

                if (i == NOT_FOUND)
                    return NOT_FOUND;
                else if (!CommentsChecker.IsWithinComment(translationUnit, i))
                    return i;
            }
            return NOT_FOUND;
        }

        /// <summary>
        /// Returns true when the brace depth falls back to zero at a '}'. first is the first '{'
        /// and last is the '}' that balances it. For "a{b{c}d}e", first is 1 and last is 7. If the
        /// text ends before the depth returns to zero, the result is false and last stays
        /// NOT_FOUND.
        /// </summary>
        internal static bool FindBraces(string text, out int first, out int last)
        {
            first = last = NOT_FOUND;
            int braceCounter = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (character == '{')
                {
                    if (first == NOT_FOUND)
                        first = i;
                    braceCounter++;
                }
                else if (character == '}')
                {
                    if (--braceCounter == 0)
                    {
                        last = i;
                        return first != NOT_FOUND;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans backward from the character before from, down to min. Returns the index just after
        /// the nearest '\r' or '\n', or min if there is none. For "ab\ncd" with from 5 and min 0,
        /// the '\n' at 2 gives 3.
        /// </summary>
        internal static int FindStartOfLine(int from, int min, string text)
        {
            for (int index = from - 1; index >= min; index--)
            {
                char character = text[index];
                if (character == '\r' || character == '\n')
                    return index + 1;
            }
            return min;
        }

        /// <summary>
        /// Returns the index just past the first line break in [start, end), or end when there is
        /// none. For "ab\r\ncd" searched from 0, the break at 2 has size 2, so the result is 4.
        /// </summary>
        internal static int FindEndOfLine(ClangSharp.TranslationUnit translationUnit, int start, int end)
        {
            for (int i = start; i < end; i++)
                if (TryFindEndOfLine(i, end, translationUnit.AsciiSource, out int size))
                    return i + size;
            return end;
        }

        /// <summary>
        /// Sets size to 1 for '\n' or a lone '\r' and to 2 for "\r\n". Sets it to NOT_FOUND when
        /// current holds no break.
        /// </summary>
        internal static bool TryFindEndOfLine(int current, int limit, string text, out int size)
        {
            if (current > limit)
            {
                size = NOT_FOUND;
                return false;
            }

            size = 1;
            char character = text[current];

            if (character == '\n')
                return true;

            if (character == '\r')
            {
                // The '\n' must lie before limit, so a '\r' at limit-1 counts as a one-character
                // break.
                if ((current + 1 < limit) && text[current + 1] == '\n')
                    size = 2;

                return true;
            }

            size = NOT_FOUND;
            return false;
        }

        /// <summary>
        /// Searches backward from end over length characters. A single character uses LastIndexOf
        /// and several use LastIndexOfAny. An empty set finds nothing.
        /// </summary>
        static int LastIndexOf(ClangSharp.TranslationUnit translationUnit, int end, int length, params char[] characters)
        {
            if (characters.Length == 0)
                return NOT_FOUND;

            if (characters.Length == 1)
                return translationUnit.AsciiSource.LastIndexOf(characters[0], end, length);

            return translationUnit.AsciiSource.LastIndexOfAny(characters, end, length);
        }
    }
}
