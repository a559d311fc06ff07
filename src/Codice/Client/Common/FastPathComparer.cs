/*
 * Provides two string equality comparers, one case-sensitive and one case-insensitive, that
 * compare ASCII text with pointer loops. They fall back to invariant-culture comparison when a
 * character above 127 is involved. Equals takes the fallback only at a mismatching position, while
 * GetHashCode takes it if any character is non-ASCII. The loops read characters through pointers
 * from fixed and can read one character past a string's length; that position holds the null
 * terminator every .NET string keeps in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Codice.Client.Common
{
    public class FastPathComparer
    {
        /// <summary>
        /// Highest ASCII code; any character above it sends the comparison or hash to the
        /// culture-aware path.
        /// </summary>
        private const char LAST_ASCII = (char)127;

        /// <summary>
        /// Both comparers are stateless, so these shared instances can serve any number of
        /// dictionaries or sets.
        /// </summary>
        public static IEqualityComparer<string> Fast =
            new InvariantComparer();

        public static IEqualityComparer<string> FastIgnoreCase =
            new IgnoreCaseInvariantComparer();

        class InvariantComparer : IEqualityComparer<string>
        {
            unsafe internal InvariantComparer()
            {
            }

            unsafe public bool Equals(string x, string y)
            {
                if (object.ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                // minLength caps the loop at the shorter string. When minLength is odd, the last
                // int read still takes one extra character, which is the shorter string's
                // terminator.
                bool equalSize = (x.Length == y.Length);
                int minLength = equalSize ? x.Length : Math.Min(x.Length, y.Length);

                // Assumption: all strings are 4-byte aligned (other than the extra 2 bytes where everything is >
                // 3 characters).
                fixed (char* pszChar = x)
                fixed (char* pszTarget = y)
                {
                    // Compares two characters per step as one 32-bit int. Example: for x = "abc"
                    // and y = "abd", step 0 matches "ab". Step 2 reads c plus terminator against d
                    // plus terminator; these differ, all four characters are ASCII, so the result
                    // is false without any culture lookup.
                    for (int i = 0; i < minLength; i += 2)
                    {
                        int* pNum = (int*)(pszChar + i);
                        int* pTarget = (int*)(pszTarget + i);

                        if (*pNum != *pTarget)
                        {
                            // A non-ASCII character at the mismatch hands the whole comparison to
                            // the invariant culture, whose result need not match a
                            // character-by-character check.
                            if ((pszChar[i] > LAST_ASCII || pszTarget[i] > LAST_ASCII))
                            {
                                // If one character is not 128. then don't bother checking
                                // that particular character pair for zeros.
                                return InvariantEquals(x, y);
                            }

                            // The int differs and character i is ASCII on both sides. If character
                            // i+1 is also ASCII on both sides, the strings are unequal. Otherwise
                            // the non-ASCII character at i+1 sends the decision to the culture
                            // comparison.
                            if ((pszChar[i + 1] <= LAST_ASCII && pszTarget[i + 1] <= LAST_ASCII))
                            {
                                return false;
                            }

                            return InvariantEquals(x, y);
                        }
                    }
                    // Every compared pair matched, so the result depends only on length; "ab"
                    // against "abc" ends here with false.
                    return equalSize;
                }
            }

            unsafe public int GetHashCode(string obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                fixed (char* pStr = obj)
                {
                    int hash1 = 0x15051505;
                    int hash2 = hash1;
                    int* intPtr = (int*)pStr;
                    char* chPtr = pStr;

                    int length = obj.Length;
                    // Each pass hashes four characters as two ints into two running hashes and
                    // checks all four for non-ASCII. With three characters left, the fourth read
                    // is the terminator and length goes negative, so the tail step is skipped.
                    // Example: for length 6, one pass covers characters 0 to 3 and leaves length 2
                    // for the tail.
                    while (length > 2)
                    {
                        if (chPtr[0] > LAST_ASCII || chPtr[1] > LAST_ASCII)
                        {
                            return InvariantHashCode(obj);
                        }

                        if (chPtr[2] > LAST_ASCII || chPtr[3] > LAST_ASCII)
                        {
                            return InvariantHashCode(obj);
                        }

                        hash1 = (((hash1 << 5) + hash1) + (hash1 >> 0x1b)) ^ intPtr[0];
                        hash2 = (((hash2 << 5) + hash2) + (hash2 >> 0x1b)) ^ intPtr[1];
                        intPtr += 2;
                        chPtr += 4;
                        length -= 4;
                    }

                    // One or two characters remain. The int read covers them, plus the terminator
                    // when only one is left.
                    if (length > 0)
                    {
                        if (chPtr[0] > LAST_ASCII || chPtr[1] > LAST_ASCII)
                        {
                            return InvariantHashCode(obj);
                        }

                        hash1 = (((hash1 << 5) + hash1) + (hash1 >> 0x1b)) ^ intPtr[0];
                    }

                    // Combines the two running hashes; an empty string returns this value from the
                    // starting values alone.
                    return hash1 + (hash2 * 0x5d588b65);
                }
            }

            /// <summary>
            /// CompareOptions.None gives a culture-aware comparison, not an ordinal one.
            /// </summary>
            static bool InvariantEquals(string x, string y)
            {
                return CultureInfo.InvariantCulture.CompareInfo.Compare(
                    x, y, CompareOptions.None) == 0;
            }

            /// <summary>
            /// A string is hashed either by the fast loop or by the invariant culture, depending on
            /// whether it contains any non-ASCII character.
            /// </summary>
            static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCulture.GetHashCode(x);
            }
        }

        class IgnoreCaseInvariantComparer : IEqualityComparer<string>
        {
            unsafe internal IgnoreCaseInvariantComparer()
            {
            }

            unsafe public bool Equals(string x, string y)
            {
                if (object.ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                bool equalSize = (x.Length == y.Length);
                int minLength = equalSize ? x.Length : Math.Min(x.Length, y.Length);

                // Assumption: all strings are 4-byte aligned (other than the extra 2 bytes where everything is >
                // 3 characters).
                fixed (char* pszChar = x)
                fixed (char* pszTarget = y)
                {
                    // Advances one character at a time. When the int covering characters i and i+1
                    // matches, the extra ++i skips both. Example: for x = "a" and y = "ab", the
                    // int at 0 reads a plus terminator against a plus b and differs; character 0
                    // matches on its own, the loop ends, and the unequal lengths give false.
                    for (int i = 0; i < minLength; ++i)
                    {
                        int* pNum = (int*)(pszChar + i);
                        int* pTarget = (int*)(pszTarget + i);

                        if (*pNum == *pTarget)
                        {
                            ++i;
                            continue;
                        }

                        if (pszChar[i] == pszTarget[i])
                        {
                            continue;
                        }

                        // For a lowercase ASCII letter in x, & 0x5F maps 'a'-'z' to 'A'-'Z' before
                        // comparing with y's character, so 'a' matches 'A'.
                        if ((pszChar[i] >= 'a' && pszChar[i] <= 'z'))
                        {
                            // x's character is ASCII here, so only a non-ASCII character in y can
                            // send the pair to the culture comparison; otherwise the mismatch ends
                            // with false.
                            if ((pszChar[i] & 0x5F) != pszTarget[i])
                            {
                                // If not match then check that we are not in the ascii range, otherwise stop.
                                return ((pszChar[i] > LAST_ASCII || pszTarget[i] > LAST_ASCII) &&
                                    InvariantEquals(x, y));
                            }
                            continue;
                        }

                        // The mirror case: y holds the lowercase letter, and x must hold its
                        // uppercase form.
                        if (pszTarget[i] >= 'a' && pszTarget[i] <= 'z')
                        {
                            if (pszChar[i] != (pszTarget[i] & 0x5F))
                            {
                                // If not match then check that we are not in the ascii range, otherwise stop.
                                return ((pszChar[i] > LAST_ASCII || pszTarget[i] > LAST_ASCII) &&
                                    InvariantEquals(x, y));
                            }
                            continue;
                        }

                        // Not a letter, check for Ascii
                        return ((pszChar[i] > LAST_ASCII || pszTarget[i] > LAST_ASCII) &&
                            InvariantEquals(x, y));
                    }
                    return equalSize;
                }
            }

            unsafe public int GetHashCode(string obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                fixed (char* pStr = obj)
                {
                    char* chPtr = pStr;
                    char* szAsciiEnd = pStr + obj.Length;
                    // Starting value of a running hash that, for each character, multiplies by 33
                    // (shift by 5 plus itself) and XORs in that character.
                    int hash = 0x1505;

                    while (chPtr != szAsciiEnd)
                    {
                        // Any non-ASCII character switches the whole string to the invariant
                        // ignore-case hash.
                        if (chPtr[0] > LAST_ASCII)
                        {
                            return InvariantHashCode(obj);
                        }

                        // Lowercase ASCII letters are hashed in their uppercase form so that case
                        // variants hash alike; & binds tighter than ^, so only the character is
                        // masked. Example: for "a", 0x1505 * 33 = 177573, and XOR with 'A' (65)
                        // gives 177636, the same value as for "A".
                        if (chPtr[0] >= 'a' && chPtr[0] <= 'z')
                        {
                            hash = ((hash << 5) + hash) ^ (chPtr++)[0] & 0x5F;
                            continue;
                        }

                        hash = ((hash << 5) + hash) ^ (chPtr++)[0];
                    }

                    return hash;
                }
            }

            /// <summary>
            /// IgnoreCase makes this the case-insensitive culture comparison used as the fallback
            /// for this comparer.
            /// </summary>
            static bool InvariantEquals(string x, string y)
            {
                return CultureInfo.InvariantCulture.CompareInfo.Compare(
                    x, y, CompareOptions.IgnoreCase) == 0;
            }

            static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(x);
            }
        }
    }
}
