/*
 * Provides two shared string equality comparers for dictionaries and sets: one exact, one that
 * ignores ASCII case. While every character is ASCII, both compare and hash two or four characters
 * at a time through unsafe pointers. As soon as a non-ASCII character is involved, they hand the
 * whole string to invariant-culture comparison or hashing, so strings that the culture rules call
 * equal also hash equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Codice.Client.Common
{
    public class FastPathComparer
    {
        private class InvariantComparer : IEqualityComparer<string>
        {
            internal InvariantComparer()
            {
            }

            /// <summary>
            /// Each step reads characters i and i+1 as one int. If a pair differs and all four
            /// characters are ASCII, the strings differ; otherwise the culture comparison decides.
            /// When every compared pair matches, the length check decides. For "ab" against "abc",
            /// the pair "ab" matches and the method returns false.
            /// </summary>
            public unsafe bool Equals(string x, string y)
            {
                if (x == y)
                    return true;

                if (x == null || y == null)
                    return false;

                bool sizeEquals = x.Length == y.Length;

                int maxLength = sizeEquals ? x.Length : Math.Min(x.Length, y.Length);

                fixed (char* xOrigin = x)
                fixed (char* yOrigin = y)
                {
                    for (int i = 0; i < maxLength; i += 2)
                    {
                        if (*(int*)(xOrigin + i) != *(int*)(yOrigin + i))
                        {
                            if (xOrigin[i] > LAST_ASCII || yOrigin[i] > LAST_ASCII
                                || xOrigin[i + 1] > LAST_ASCII || yOrigin[i + 1] > LAST_ASCII)
                            {
                                return InvariantEquals(x, y);
                            }

                            return false;
                        }
                    }

                    return sizeEquals;
                }
            }

            public unsafe int GetHashCode(string obj)
            {
                if (obj == null)
                    throw new ArgumentNullException("obj");

                fixed (char* s = obj)
                {
                    int len = obj.Length;
                    int num = 352654597;
                    int num2 = num;
                    int* ptr = (int*)s;
                    char* ptr2 = (char*)ptr;// pointer to a string
                    // Each iteration first checks four characters for non-ASCII, then folds them
                    // into two running hashes, one int each. A 6-character string, for example,
                    // runs the loop once for characters 0 to 3, leaving len at 2 for the tail
                    // step, which folds characters 4 and 5 into num.
                    while (len > 2)
                    {
                        if (ptr2[0] > LAST_ASCII || ptr2[1] > LAST_ASCII
                            || ptr2[2] > LAST_ASCII || ptr2[3] > LAST_ASCII)
                            return InvariantHashCode(obj);

                        num = ((num << 5) + num + (num >> 27)) ^ *ptr;
                        num2 = ((num2 << 5) + num2 + (num2 >> 27)) ^ ptr[1];

                        ptr += 2;
                        ptr2 += 4;
                        len -= 4;
                    }

                    if (len > 0)
                    {
                        if (ptr2[0] > LAST_ASCII || ptr2[1] > LAST_ASCII)
                            return InvariantHashCode(obj);

                        num = ((num << 5) + num + (num >> 27)) ^ *ptr;
                    }

                    return num + num2 * 1566083941;
                }
            }

            /// <summary>
            /// A culture-aware comparison can find strings equal whose characters differ, which is
            /// why hashes for non-ASCII strings must also come from the invariant culture.
            /// </summary>
            static bool InvariantEquals(string x, string y)
            {
                bool equals = CultureInfo.InvariantCulture.CompareInfo.Compare(x,
                    y, CompareOptions.None) == 0;

                return equals;
            }

            static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCulture.GetHashCode(x);
            }
        }

        private class IgnoreCaseInvariantComparer : IEqualityComparer<string>
        {
            internal IgnoreCaseInvariantComparer()
            {
            }

            public unsafe bool Equals(string x, string y)
            {
                if (x == y)
                    return true;

                if (x == null || y == null)
                    return false;

                bool sizeEquals = x.Length == y.Length;

                int maxLength = sizeEquals ? x.Length : Math.Min(x.Length, y.Length);

                fixed (char* xOrigin = x)
                fixed (char* yOrigin = y)
                {
                    // Each matching int skips two characters: i++ here plus the loop's ++i.
                    // Otherwise the current character is compared alone. Clearing bit 0x20 turns
                    // an ASCII lowercase letter into uppercase; 'q' (0x71) becomes 'Q' (0x51), so
                    // 'q' against 'Q' passes. A mismatch between two ASCII characters returns
                    // false at once, while one involving a non-ASCII character defers to the
                    // culture's ignore-case comparison.
                    for (int i = 0; i < maxLength; ++i)
                    {
                        if ((*(int*)(xOrigin + i)) == (*(int*)(yOrigin + i)))
                        {
                            i++;
                            continue;
                        }

                        if (xOrigin[i] == yOrigin[i])
                            continue;

                        if (xOrigin[i] >= 'a' && xOrigin[i] <= 'z')
                        {
                            if ((xOrigin[i] & ~0x20) != yOrigin[i])
                            {
                                return (xOrigin[i] > LAST_ASCII || yOrigin[i] > LAST_ASCII)
                                    && InvariantEquals(x, y);
                            }
                        }
                        else if (yOrigin[i] >= 'a' && yOrigin[i] <= 'z')
                        {
                            if (xOrigin[i] != (yOrigin[i] & ~0x20))
                            {
                                return (xOrigin[i] > LAST_ASCII || yOrigin[i] > LAST_ASCII)
                                    && InvariantEquals(x, y);
                            }
                        }
                        else
                        {
                            return (xOrigin[i] > LAST_ASCII || yOrigin[i] > LAST_ASCII)
                                && InvariantEquals(x, y);
                        }
                    }

                    return sizeEquals;
                }
            }

            public unsafe int GetHashCode(string obj)
            {
                if (obj == null)
                    throw new ArgumentNullException("obj");

                fixed (char* s = obj)
                {
                    char* sOrigin = s;
                    char* sEnd = s + obj.Length;
                    int hash = 5381;
                    // ASCII lowercase letters are uppercased before mixing, so "abc" and "ABC"
                    // hash alike. Any character above LAST_ASCII switches the whole string to the
                    // invariant-culture ignore-case hash, keeping the hash consistent with the
                    // Equals fallback.
                    while (sOrigin != sEnd)
                    {
                        if (*sOrigin > LAST_ASCII)
                            return InvariantHashCode(obj);

                        if (*sOrigin >= 'a' && *sOrigin <= 'z')
                            hash = ((hash << 5) + hash) ^ (*sOrigin++ & ~0x20);
                        else
                            hash = ((hash << 5) + hash) ^ *sOrigin++;
                    }

                    return hash;
                }
            }
            static bool InvariantEquals(string x, string y)
            {
                bool equals = CultureInfo.InvariantCulture.CompareInfo.Compare(x,
                    y, CompareOptions.IgnoreCase) == 0;

                return equals;
            }

            static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(x);
            }
        }

        /// <summary>
        /// Both comparers hold no state, so a single instance of each is shared across the process.
        /// </summary>
        public static IEqualityComparer<string> Fast = new InvariantComparer();
        public static IEqualityComparer<string> FastIgnoreCase = new IgnoreCaseInvariantComparer();

        /// <summary>
        /// Highest ASCII code point, 0x7F; any character above it triggers the culture fallback.
        /// </summary>
        const char LAST_ASCII = '\x7F';
    }
}
