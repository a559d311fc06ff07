/*
 * Turns a parsed query predicate into a typed test delegate for one value type: int, long, string,
 * Guid, date ticks or boolean. Each Build method maps the predicate's operator text to the private
 * Operator enum. It reads and converts the expected value, plus the upper bound for ranges, once.
 * It then returns a closure that compares each row value with it, so parsing and conversion happen
 * at build time rather than per row. String and Guid LIKE patterns become a prefix, suffix or
 * contains test when the wildcards allow it, and an anchored regex otherwise. An operator a type
 * does not handle throws NotSupportedException while building.
 */
using System;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.FindConditions
{
    internal static class FieldConditionBuilder
    {
        /// <summary>
        /// Each returned closure captures expectedValue, so one delegate built per predicate is
        /// reused for every row tested.
        /// </summary>
        internal static Func<int,bool> BuildIntCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);
            // Convert.ToInt32 accepts any convertible SolvedValue, such as a boxed long or numeric
            // text, and throws OverflowException outside the int range, so that failure happens
            // here and not while matching.
            int expectedValue = Convert.ToInt32(predicate.Object1.SolvedValue);

            switch (operatorType)
            {
                case Operator.Equal:
                    return
                    delegate (int val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (int val)
                    {
                        return val != expectedValue;
                    };
                case Operator.Lower:
                    return
                    delegate (int val)
                    {
                        return val < expectedValue;
                    };
                case Operator.LowerOrEqual:
                    return
                    delegate (int val)
                    {
                        return val <= expectedValue;
                    };
                case Operator.Greater:
                    return
                    delegate (int val)
                    {
                        return val > expectedValue;
                    };
                case Operator.GreaterOrEqual:
                    return
                    delegate (int val)
                    {
                        return val >= expectedValue;
                    };
                // Between is inclusive at both ends: with bounds 5 and 10, the values 5 and 10
                // match and 11 does not. The upper bound is unboxed as long, and the int row value
                // is widened to long for that comparison.
                case Operator.Between:
                    long maxValue = (long)predicate.Object2.SolvedValue;
                    return
                    delegate (int val)
                    {
                        return (expectedValue <= val) && (val <= maxValue);
                    };
                // Like and Ilike land here, since patterns have no integer meaning.
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "Integer operator {0} is not currently supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        /// <summary>
        /// Same operators and semantics as BuildIntCondition, on 64-bit values; Convert.ToInt64
        /// widens an int SolvedValue without loss.
        /// </summary>
        internal static Func<long, bool> BuildLongCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);
            long expectedValue = Convert.ToInt64(predicate.Object1.SolvedValue);

            switch (operatorType)
            {
                case Operator.Equal:
                    return
                    delegate (long val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (long val)
                    {
                        return val != expectedValue;
                    };
                case Operator.Lower:
                    return
                    delegate (long val)
                    {
                        return val < expectedValue;
                    };
                case Operator.LowerOrEqual:
                    return
                    delegate (long val)
                    {
                        return val <= expectedValue;
                    };
                case Operator.Greater:
                    return
                    delegate (long val)
                    {
                        return val > expectedValue;
                    };
                case Operator.GreaterOrEqual:
                    return
                    delegate (long val)
                    {
                        return val >= expectedValue;
                    };
                case Operator.Between:
                    long maxValue = (long)predicate.Object2.SolvedValue;
                    return
                    delegate (long val)
                    {
                        return (expectedValue <= val) && (val <= maxValue);
                    };
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "Integer operator {0} is not currently supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        /// <summary>
        /// The only builder that accepts LIKE and ILIKE, handing both to BuildLikeCondition.
        /// </summary>
        internal static Func<string, bool> BuildStringCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);

            // A cast, not a conversion: SolvedValue must be a string or null, otherwise
            // InvalidCastException is thrown.
            string expectedValue = (string)predicate.Object1.SolvedValue;

            switch (operatorType)
            {
                // == is ordinal and case-sensitive, and two nulls compare equal.
                case Operator.Equal:
                    return
                    delegate (string val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (string val)
                    {
                        return val != expectedValue;
                    };
                // Ordering uses String.CompareTo, which is culture-sensitive. A null row value
                // counts as sorting before everything, so it satisfies Lower and LowerOrEqual.
                case Operator.Lower:
                    return
                    delegate (string val)
                    {
                        return val == null || (val.CompareTo(expectedValue) < 0);
                    };
                case Operator.LowerOrEqual:
                    return
                    delegate (string val)
                    {
                        return val == null || (val.CompareTo(expectedValue) <= 0);
                    };
                // A null row value never satisfies Greater, GreaterOrEqual or Between.
                case Operator.Greater:
                    return
                    delegate (string val)
                    {
                        return val != null && (val.CompareTo(expectedValue) > 0);
                    };
                case Operator.GreaterOrEqual:
                    return
                    delegate (string val)
                    {
                        return val != null && (val.CompareTo(expectedValue) >= 0);
                    };
                // Inclusive range: with bounds "b" and "d", both "c" and "d" match, while "da"
                // does not because it sorts after "d".
                case Operator.Between:
                    string maxValue = (string)predicate.Object2.SolvedValue;
                    return
                    delegate (string val)
                    {
                        return val != null &&
                            (val.CompareTo(expectedValue) >= 0) && (val.CompareTo(maxValue) <= 0);
                    };
                // LIKE keeps case; ILIKE passes true so case is ignored.
                case Operator.Like:
                    return BuildLikeCondition(expectedValue);
                case Operator.Ilike:
                    return BuildLikeCondition(expectedValue, true);
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "String operator {0} is not currently supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        internal static Func<Guid, bool> BuildGuidCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);

            // LIKE is handled before Guid.Parse because a pattern such as %ab% is not valid GUID
            // text and would throw. Ilike has no special case here: it goes through Guid.Parse
            // and, if that succeeds, ends in the NotSupportedException branch.
            if (operatorType == Operator.Like)
            {
                return BuildGuidLikeCondition((string)predicate.Object1.SolvedValue);
            }

            // Guid.Parse throws FormatException for text that is not a GUID, or
            // ArgumentNullException for null, at build time.
            Guid expectedValue = Guid.Parse((string)predicate.Object1.SolvedValue);

            switch (operatorType)
            {
                case Operator.Equal:
                    return
                    delegate (Guid val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (Guid val)
                    {
                        return val != expectedValue;
                    };
                case Operator.Lower:
                    return
                    delegate (Guid val)
                    {
                        return val.CompareTo(expectedValue) < 0;
                    };
                case Operator.LowerOrEqual:
                    return
                    delegate (Guid val)
                    {
                        return val.CompareTo(expectedValue) <= 0;
                    };
                case Operator.Greater:
                    return
                    delegate (Guid val)
                    {
                        return val.CompareTo(expectedValue) > 0;
                    };
                case Operator.GreaterOrEqual:
                    return
                    delegate (Guid val)
                    {
                        return val.CompareTo(expectedValue) >= 0;
                    };
                // Inclusive at both ends, ordered by Guid.CompareTo.
                case Operator.Between:
                    Guid maxValue = Guid.Parse((string)predicate.Object2.SolvedValue);
                    return
                    delegate (Guid val)
                    {
                        return val.CompareTo(expectedValue) >= 0 && val.CompareTo(maxValue) <= 0;
                    };
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "Guid operator {0} is not currently supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        /// <summary>
        /// The returned delegate compares tick counts, so row values must already be stored as
        /// DateTime ticks. Ticks ignores DateTime.Kind, so a local and a UTC value with the same
        /// clock reading compare equal.
        /// </summary>
        internal static Func<long, bool> BuildDateCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);

            // A direct cast: SolvedValue must be a boxed DateTime.
            long expectedValue = ((DateTime)predicate.Object1.SolvedValue).Ticks;

            switch (operatorType)
            {
                case Operator.Equal:
                    return
                    delegate (long val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (long val)
                    {
                        return val != expectedValue;
                    };
                case Operator.Lower:
                    return
                    delegate (long val)
                    {
                        return val < expectedValue;
                    };
                case Operator.LowerOrEqual:
                    return
                    delegate (long val)
                    {
                        return val <= expectedValue;
                    };
                case Operator.Greater:
                    return
                    delegate (long val)
                    {
                        return val > expectedValue;
                    };
                case Operator.GreaterOrEqual:
                    return
                    delegate (long val)
                    {
                        return val >= expectedValue;
                    };
                // Inclusive range: if start and end are the same instant, only rows at exactly
                // that tick match.
                case Operator.Between:
                    long endDate =
                        ((DateTime)predicate.Object2.SolvedValue).Ticks;
                    return
                    delegate (long val)
                    {
                        return (expectedValue <= val) && (val <= endDate);
                    };
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "DateTime operator {0} is not currently supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        /// <summary>
        /// Only Equal and Distinct are meaningful for booleans; every other operator throws.
        /// </summary>
        internal static Func<bool,bool> BuildBooleanCondition(Predicate predicate)
        {
            Operator operatorType = GetOperator(predicate);
            // Only the exact text "T" means true. "t", "F", an empty string or null all give
            // false.
            bool expectedValue =
                ((string)predicate.Object1.SolvedValue) == "T";

            switch (operatorType)
            {
                case Operator.Equal:
                    return
                    delegate (bool val)
                    {
                        return val == expectedValue;
                    };
                case Operator.Distinct:
                    return
                    delegate (bool val)
                    {
                        return val != expectedValue;
                    };
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "Boolean operator {0} is not supported for {1}",
                            predicate.Operator, predicate.FieldName));
            }
        }

        /// <summary>
        /// Normalized form of predicate.Operator. Between has no operator text of its own and is
        /// derived from the predicate.
        /// </summary>
        enum Operator : byte
        {
            Equal,
            Greater,
            GreaterOrEqual,
            Lower,
            LowerOrEqual,
            Distinct,
            Between,
            Like,
            Ilike
        }

        /// <summary>
        /// Between is checked first, so a range predicate wins whatever its Operator text holds.
        /// </summary>
        static Operator GetOperator(Predicate predicate)
        {
            if (predicate.isBetween())
                return Operator.Between;

            // Symbol operators must match exactly and ordinally, so "<>" or " =" is unknown; only
            // LIKE and ILIKE ignore case.
            if (predicate.Operator == "=")
                return Operator.Equal;

            if (predicate.Operator == "<=")
                return Operator.LowerOrEqual;

            if (predicate.Operator == "<")
                return Operator.Lower;

            if (predicate.Operator == ">=")
                return Operator.GreaterOrEqual;

            if (predicate.Operator == ">")
                return Operator.Greater;

            if (predicate.Operator.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                return Operator.Like;

            if (predicate.Operator.Equals("ILIKE", StringComparison.OrdinalIgnoreCase))
                return Operator.Ilike;

            if (predicate.Operator == "!=")
                return Operator.Distinct;

            // Unknown operator text throws NotImplementedException. A known operator that a type
            // does not support throws NotSupportedException from the Build methods instead.
            throw new NotImplementedException(
                "Unknown operator: " + predicate.Operator);
        }

        /// <summary>
        /// Picks the cheapest test a pattern allows, checked in order: empty, no special chars,
        /// match-all, contains, ends-with, starts-with, and finally a regex.
        /// </summary>
        private static Func<string, bool> BuildLikeCondition(string likePattern, bool caseInsensitive = false)
        {
            // An empty or null pattern matches only null or empty values; the method group
            // string.IsNullOrEmpty serves directly as the delegate.
            if (string.IsNullOrEmpty(likePattern))
                return string.IsNullOrEmpty;

            // Without wildcards the pattern is compared with ==, which is ordinal and
            // case-sensitive. ILIKE compares with invariant culture and ignores case.
            if (!ContainsLikeSpecialChars(likePattern, 0, likePattern.Length))
            {
                if (caseInsensitive)
                    return delegate (string val) { return string.Equals(val, likePattern, StringComparison.InvariantCultureIgnoreCase); };
                return delegate (string val) { return val == likePattern; };
            }

            // A lone % accepts every value, including null, which no later branch does.
            if (likePattern == "%")
            {
                return delegate (string _) { return true; };
            }

            // The contains, ends-with and starts-with tests below use the current culture and keep
            // case for LIKE, and the invariant culture ignoring case for ILIKE.
            StringComparison comparisonType = StringComparison.CurrentCulture;

            if (caseInsensitive)
                comparisonType = StringComparison.InvariantCultureIgnoreCase;

            if (likePattern[0] == '%')
            {
                // This checks only the inner part, between the first and last characters. For
                // example, %abc% has no special char there and becomes a contains test for "abc".
                // %% leaves an empty inner part, which every non-null value contains.
                if (likePattern[likePattern.Length - 1] == '%' &&
                    !ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 2))
                {
                    // contains

                    likePattern = likePattern.Substring(1, likePattern.Length - 2);

                    return delegate (string val)
                    {
                        return val != null && val.Contains(likePattern, comparisonType);
                    };
                }

                // Only a leading % remains, so %abc becomes an ends-with test for "abc". %a_c%
                // fails both checks, because its trailing % counts as special here, and falls
                // through to the regex.
                if (!ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 1))
                {
                    // endWith

                    likePattern = likePattern.Substring(1, likePattern.Length - 1);

                    return delegate (string val)
                    {
                        return val != null && val.EndsWith(likePattern, comparisonType);
                    };
                }
                return BuildLikeRegexCondition(likePattern, caseInsensitive);
            }
            // Only a trailing % remains, so abc% becomes a starts-with test for "abc"; patterns
            // such as a%c or a_c need the regex.
            if (likePattern[likePattern.Length - 1] == '%' &&
                    !ContainsLikeSpecialChars(likePattern, 0, likePattern.Length - 1))
            {
                //startsWith

                likePattern = likePattern.Substring(0, likePattern.Length - 1);

                return delegate (string val)
                {
                    return val != null && val.StartsWith(likePattern, comparisonType);
                };
            }

            return BuildLikeRegexCondition(likePattern, caseInsensitive);
        }

        /// <summary>
        /// Any of these makes a pattern non-literal: the wildcards % and _, plus the bracket, caret
        /// and backslash characters used for classes and escapes.
        /// </summary>
        private static readonly char[] LIKE_SPECIAL_CHARS = new char[] { '%', '_', '[', ']', '^', '\\' };

        private static Func<string, bool> BuildLikeRegexCondition(
            string likePattern, bool caseInsensitive = false)
        {
            // The regex is built once per condition and reused for every row.
            Regex likeRegex = BuildRegexFromLike(likePattern, caseInsensitive);

            return delegate (string val)
            {
                return val != null && likeRegex.IsMatch(val);
            };
        }

        /// <summary>
        /// Rewrites the pattern token by token. A backslash followed by one listed character
        /// becomes that character as an escaped literal. % becomes .* and _ becomes a single dot. A
        /// bracketed class such as [a-c] is copied unchanged, and any other run of characters is
        /// escaped. For example, a\_b% becomes ^a_b.*$, where the underscore stays literal.
        /// </summary>
        private static Regex BuildRegexFromLike(string likePattern, bool caseInsensitive = false)
        {
            string pattern = Regex.Replace(
                likePattern,
                @"\\[%_.*+?^${}()|[\]]{1}|[%_]|\[[^]]*\]|[^%_[\\\]]+", match =>
                {
                    if (match.Value.StartsWith("\\"))
                        return Regex.Escape(match.Value.Substring(1));

                    if (match.Value == "%")
                        return ".*";

                    if (match.Value == "_")
                        return ".";

                    if (match.Value.StartsWith("[") && match.Value.EndsWith("]"))
                        return match.Value;

                    return Regex.Escape(match.Value);
                });

            // Compiled makes construction slower and matching faster, which suits one regex run
            // against many rows.
            RegexOptions options = RegexOptions.Compiled;
            if (caseInsensitive)
                options = RegexOptions.Compiled | RegexOptions.IgnoreCase;

            // Anchoring with ^ and $ makes the whole value match, as LIKE requires; without it,
            // "ab" would also match inside "xaby".
            return new Regex("^" + pattern + "$", options);
        }

        /// <summary>
        /// IndexOfAny looks only at count characters from startIndex; a count of 0 finds nothing
        /// and reports no special chars.
        /// </summary>
        private static bool ContainsLikeSpecialChars(string likePattern, int startIndex, int count)
        {
            return likePattern.IndexOfAny(LIKE_SPECIAL_CHARS, startIndex, count) > -1;
        }

        /// <summary>
        /// Guid counterpart of BuildLikeCondition, testing val.ToString(), the lowercase hyphenated
        /// 32-digit form.
        /// </summary>
        private static Func<Guid, bool> BuildGuidLikeCondition(string likePattern)
        {
            // An empty pattern matches no GUID, whereas the string version matches empty values.
            if (string.IsNullOrEmpty(likePattern))
            {
                return delegate (Guid _) { return false; };
            }

            // Without wildcards, the pattern is parsed inside the delegate on every evaluation, so
            // invalid GUID text throws when rows are tested, not here.
            if (!ContainsLikeSpecialChars(likePattern, 0, likePattern.Length))
            {
                return delegate (Guid val) { return val == Guid.Parse(likePattern); };
            }

            if (likePattern == "%")
            {
                return delegate (Guid _) { return true; };
            }

            if (likePattern[0] == '%')
            {
                // The contains, ends-with and starts-with tests ignore case, so %AB12% finds GUIDs
                // whose text contains ab12.
                if (likePattern[likePattern.Length - 1] == '%' &&
                    !ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 2))
                {
                    // contains

                    likePattern = likePattern.Substring(1, likePattern.Length - 1 - 1);

                    return delegate (Guid val)
                    {
                        return val.ToString().Contains(likePattern, StringComparison.CurrentCultureIgnoreCase);
                    };
                }

                if (!ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 1))
                {
                    // endWith

                    likePattern = likePattern.Substring(1);

                    return delegate (Guid val)
                    {
                        return val.ToString().EndsWith(likePattern, StringComparison.CurrentCultureIgnoreCase);
                    };
                }

                return BuildGuidLikeRegexCondition(likePattern);
            }
            if (likePattern[likePattern.Length - 1] == '%' &&
                    !ContainsLikeSpecialChars(likePattern, 0, likePattern.Length - 1))
            {
                //startsWith

                likePattern = likePattern.Substring(0, likePattern.Length - 1);

                return delegate (Guid val)
                {
                    return val.ToString().StartsWith(likePattern, StringComparison.CurrentCultureIgnoreCase);
                };
            }
            return BuildGuidLikeRegexCondition(likePattern);
        }

        /// <summary>
        /// Tests the whole ToString() text against the anchored regex. No null check is needed,
        /// since a Guid always has text.
        /// </summary>
        private static Func<Guid, bool> BuildGuidLikeRegexCondition(string likePattern)
        {
            Regex likeRegex = BuildRegexFromLike(likePattern);

            return delegate (Guid val)
            {
                return likeRegex.IsMatch(val.ToString());
            };
        }
    }
}
