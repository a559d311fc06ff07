/*
 * Classifies one line of rule text and stores it in a Rules instance in the narrowest category
 * that fits: raw regex, everything, extension, directory name, contains fragment, starts-with,
 * ends-with, name or full path, falling back to a generated regex. ExtractRule tries the shapes in
 * a fixed order and stops at the first extractor that accepts the rule. Lone leading and trailing
 * asterisks are doubled before the path-shaped checks, so '*Foo' and '**Foo' are handled alike.
 * PathValidator decides whether the text between wildcards is literal; if not, PatternGenerator
 * builds an anchored regex.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    internal class RuleExtractor
    {
        PathValidator mPathValidator;
        /// <summary>
        /// Affects only Regex rules, through RegexOptions.IgnoreCase; string rules get their case
        /// handling from the Rules comparers.
        /// </summary>
        bool mbMatchIgnoringCase;

        const char DIR_SEPARATOR = '/';

        internal RuleExtractor(
            bool matchIgnoringCase)
        {
            mPathValidator = new PathValidator();
            mbMatchIgnoringCase = matchIgnoringCase;
        }

        internal void ExtractRule(
            string rule,
            Rules rules)
        {
            // Tested first so '^...$' text is taken verbatim and never reread as wildcards.
            if (IsRegularExpressionPatternRule(rule))
            {
                AddRuleAsRegexPatternRule(
                    rule, mbMatchIgnoringCase, rules);
                return;
            }

            if (IsEverythingRule(rule))
            {
                AddEverythingRule(rules);
                return;
            }

            if (ExtractExtensionRule(rule, mPathValidator, rules))
                return;

            // Example: '*Foo*' becomes '**Foo*' then '**Foo**', which the contains extractor
            // stores as fragment 'Foo'.
            rule = ExpandLeadingAsterisk(rule);
            rule = ExpandTrailingAsterisk(rule);

            if (ExtractContainsRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            if (ExtractStartsWithRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            if (ExtractEndsWithRule(rule, mPathValidator, mbMatchIgnoringCase, rules))
                return;

            ExtractMatchRule(rule, mPathValidator, mbMatchIgnoringCase, rules);
        }

        static bool IsRegularExpressionPatternRule(string rule)
        {
            // rule must match expression '^' .* '$'
            return rule.Length >= 2 && rule[0] == '^' && (rule[rule.Length-1] == '$');
        }

        /// <summary>
        /// An invalid pattern makes the Regex constructor throw ArgumentException, which reaches
        /// the caller of ExtractRule.
        /// </summary>
        static void AddRuleAsRegexPatternRule(
            string pattern,
            bool bMacthIgnoringCase,
            Rules rules)
        {
            Regex expression = new Regex(
                pattern,
                bMacthIgnoringCase ? RegexOptions.IgnoreCase : RegexOptions.None);

            rules.AddRegexRule(expression);
        }
        
        static bool IsEverythingRule(string rule)
        {
            switch (rule.Length)
            {
                case 1:
                    return rule[0] == '*' || // "*"
                           rule[0] == DIR_SEPARATOR;  // "/"

                case 2:
                    if (rule[0] == '*')
                        return rule[1] == '*' || // **
                               rule[1] == DIR_SEPARATOR; // *\

                    return rule[0] == DIR_SEPARATOR && // /*
                           rule[1] == '*';

                case 3:
                    if (rule[0] == DIR_SEPARATOR)
                        return rule[1] == '*' && rule[2] == '*'; // /**

                    if (rule[0] != '*')
                        return false;

                    if (rule[1] == '*')
                        return rule[2] == DIR_SEPARATOR; // **/

                    return rule[1] == DIR_SEPARATOR && rule[2] == '*'; // */*

                case 5:
                    return rule[0] == '*' && rule[1] == '*' 
                        && rule[2] == DIR_SEPARATOR && rule[3] == '*' && rule[4] == '*'; // **/**
            }

            return false;
        }

        static void AddEverythingRule(Rules rules)
        {
            rules.AddEverythingRule();
        }

        static bool ExtractExtensionRule(string rule, PathValidator pathValidator, Rules rules)
        {
            // extension rule '*'
            if (rule.Length == 1)
                return false;

            // at least: '*.ext'
            if (rule.Length < 3)
                return false;

            // "*.ext"
            if (rule[0] != '*')
                return false;

            if (rule[1] == '.')
                return ExtractExtensionRule(rule, 1, pathValidator, rules);

            if (rule.Length < 4)
                return false;

            // "**.ext"
            if (rule[1] != '*')
                return false;

            if (rule[2] == '.')
                return ExtractExtensionRule(rule, 2, pathValidator, rules);

            if (rule.Length < 6)
                return false;

            // "**/*.ext"
            if (rule[2] != DIR_SEPARATOR || rule[3] != '*' || rule[4] != '.')
                return false;

            return ExtractExtensionRule(rule, 4, pathValidator, rules);
        }

        static bool ExtractExtensionRule(
            string rule,
            int extensionStart,
            PathValidator pathValidator,
            Rules rules)
        {
            // Validation starts after the dot, so '*.c*' fails on its '*' and continues to the
            // later extractors.
            if (!pathValidator.IsValidExtension(rule, extensionStart + 1))
                return false;

            if (extensionStart == 0)
            {
                rules.AddExtensionRule(rule);
                return true;
            }

            rules.AddExtensionRule(rule.Substring(extensionStart));
            return true;
        }

        /// <summary>
        /// A lone leading '*' is doubled so later checks only need to test for '**'; a
        /// single-character rule or one already starting with '**' is returned unchanged.
        /// </summary>
        static string ExpandLeadingAsterisk(string rule)
        {
            // "*Foo..." or "*/Foo..." or "*" or "/" or "**..."
            if (rule.Length == 1 || rule[0] != '*' || rule[1] == '*')
                return rule;

            // prepend leading asterisk, to turn "*Foo" to "**Foo" 
            return "*" + rule;
        }

        /// <summary>
        /// Mirror of the leading expansion: 'Foo*' becomes 'Foo**', while 'Foo**' stays as is.
        /// </summary>
        static string ExpandTrailingAsterisk(string rule)
        {
            // "Foo*" or "Foo/*" or "*" or "/" or "...**"
            if (rule.Length == 1 || rule[rule.Length - 1] != '*' || rule[rule.Length-2] == '*')
                return rule;

            // append trailing asterisk, to turn "Foo*" to "Foo**" 
            return rule + "*";
        }

        /// <summary>
        /// Claims rules of five or more characters that both start and end with '**'; once that
        /// shape holds it always returns true, choosing directory name, fragment or regex.
        /// </summary>
        static bool ExtractContainsRule(string rule, PathValidator pathValidator, bool bMatchIgnoringCase, Rules rules)
        {
            // at least "**/*" or "/**/"
            if (rule.Length < 5)
                return false;

            // "**/*" or "/**/"
            if (rule[0] != '*' || rule[1] != '*' || rule[rule.Length - 2] != '*' || rule[rule.Length - 1] != '*')
                return false;

            // "**/dirname/**"
            if (rule.Length > 6 && rule[2] == DIR_SEPARATOR && rule[rule.Length - 3] == DIR_SEPARATOR 
                && pathValidator.IsValidName(rule, 3, rule.Length-6))
            {
                rules.AddDirectoryContentByNameRule(rule.Substring(3, rule.Length-6));
                return true;
            }
            
            // "**Foo**"
            if (pathValidator.IsValidPath(rule, 2, rule.Length-4))
            {
                // The fragment may contain '/': '**src/Foo**' stores 'src/Foo'.
                rules.AddContainsRule(rule.Substring(2, rule.Length-4));
                return true;
            }

            // "**/Foo**"
            if (rule.Length > 6 && rule[2] == DIR_SEPARATOR && rule[3] == '*' && pathValidator.IsValidPath(rule, 4, rule.Length - 6))
            {
                rules.AddContainsRule(rule.Substring(4, rule.Length-6));
                return true;
            }

            // "**Foo*Bar**"
            AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
            // Any other mix, e.g. '**Foo*Bar**', was just added as the regex
            // '^.*Foo[^\\\/]*Bar.*$'.
            return true;
        }

        /// <summary>
        /// Claims the remaining rules that end in '**', checking the literal prefix before it.
        /// </summary>
        static bool ExtractStartsWithRule(string rule, PathValidator pathValidator, bool bMatchIgnoringCase, Rules rules)
        {
            // at least "Foo**"
            if (rule.Length < 3)
                return false;

            // "Foo**" or "/Foo**"
            if (rule[rule.Length - 1] != '*' || rule[rule.Length - 2] != '*')
                return false;

            if (!pathValidator.IsValidPath(rule, 0, rule.Length - 2))
            {
                int slashIndex = rule.IndexOf(DIR_SEPARATOR, 0, rule.Length - 3);
                if (slashIndex == -1 && rule.IndexOf("**", 0, rule.Length - 2) == -1)
                {
                    rule = "**/" + rule;
                }
                AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
                return true;
            }

            // "dirname/**"
            if (rule[rule.Length - 3] == DIR_SEPARATOR && pathValidator.IsValidName(rule, 0, rule.Length - 3))
            {
                rules.AddDirectoryContentByNameRule(rule.Substring(0, rule.Length - 3));
                return true;
            }

            // "filename**"
            if (pathValidator.IsValidName(rule, 0, rule.Length-2))
            {
                // Example: 'log**' stores fragment '/log', matching any path segment that begins
                // with 'log'.
                rules.AddContainsRule(DIR_SEPARATOR + rule.Substring(0, rule.Length-2));
                return true;
            }

            // "Foo**"
            rules.AddStartsWithRule(rule.Substring(0, rule.Length-2));
            return true;
        }

        /// <summary>
        /// Claims the remaining rules that start with '**'; it always returns true once that prefix
        /// and the length check pass.
        /// </summary>
        static bool ExtractEndsWithRule(string rule, PathValidator pathValidator, bool bMatchIgnoringCase, Rules rules)
        {
            if (rule.Length < 3)
                return false;

            // "**Foo" or "**/Foo"
            if (rule[0] != '*' || rule[1] != '*')
                return false;

            // "**/filename"
            if (rule.Length > 4 && rule[2] == DIR_SEPARATOR && pathValidator.IsValidName(rule, 3))
            {
                string filename = rule.Substring(3);
                rules.AddNameRule(filename);
                rules.AddDirectoryContentByNameRule(filename);
                return true;
            }

            // "**/filename/"
            if (rule.Length > 5 && rule[rule.Length - 1] == DIR_SEPARATOR && pathValidator.IsValidName(rule, 3, rule.Length - 4))
            {
                string filename = rule.Substring(3, rule.Length - 4);
                rules.AddDirectoryContentByNameRule(filename);
                return true;
            }
        
            // "**Foo"
            if (pathValidator.IsValidPath(rule, 2))
            {
                // Example: '**.designer.cs' keeps '.designer.cs' as an ends-with rule plus the
                // fragment '/.designer.cs/'.
                AddEndsWithPathRule(rule.Substring(2), rules);
                return true;
            }

            // "**/Foo"
            if (rule.Length > 5 && rule[2] == DIR_SEPARATOR && rule[3] == '*' && pathValidator.IsValidPath(rule, 4))
            {
                AddEndsWithPathRule(rule.Substring(4), rules);
                return true;
            }

            // "**Foo*Bar" or "**/Foo/**/Bar" or "**Folder/Foo*File"
            AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
            AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule + "/**"), bMatchIgnoringCase, rules);
            return true;
        }

        /// <summary>
        /// A value ending in '/' becomes only a fragment with a leading '/' ensured, e.g. 'obj/'
        /// gives '/obj/'. Otherwise a fragment wrapped in '/' lets the value match as a directory
        /// inside the path, and the raw value is also kept as an ends-with rule.
        /// </summary>
        static void AddEndsWithPathRule(string cleanEndWithPathRule, Rules rules)
        {
            // "**Foo/" Let's do same with both (with and without ending '/') to have more restrictive match possibilities (test case #2)
            if (cleanEndWithPathRule[cleanEndWithPathRule.Length - 1] == DIR_SEPARATOR)
            {
                rules.AddContainsRule(cleanEndWithPathRule[0] == DIR_SEPARATOR ? cleanEndWithPathRule : DIR_SEPARATOR + cleanEndWithPathRule);
                return;
            }

            // "**Foo" Let's do same with both (with and without ending '/') to have more restrictive match possibilities (test case #2)
            rules.AddContainsRule(cleanEndWithPathRule[0] == DIR_SEPARATOR ? cleanEndWithPathRule + DIR_SEPARATOR : DIR_SEPARATOR + cleanEndWithPathRule + DIR_SEPARATOR);
            rules.AddEndsWithRule(cleanEndWithPathRule);
        }

        /// <summary>
        /// Handles every rule the earlier extractors declined and always stores something.
        /// </summary>
        static void ExtractMatchRule(string rule, PathValidator pathValidator, bool bMatchIgnoringCase, Rules rules)
        {
            if (!pathValidator.IsValidPath(rule, 0))
            {
                // explore the stars
                if (rule.IndexOf(DIR_SEPARATOR) == -1 && rule.IndexOf("**") == -1)
                {
                    rule = "**/" + rule;
                }
                AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule), bMatchIgnoringCase, rules);
                AddRuleAsRegexPatternRule(PatternGenerator.GetPatternFromWildCardPath(rule + "/**"), bMatchIgnoringCase, rules);
                return;
            }

            if (pathValidator.IsValidName(rule, 0))
            {
                // A bare name such as 'bin' matches an item with that name or anything inside a
                // directory with it.
                rules.AddDirectoryContentByNameRule(rule);
                rules.AddNameRule(rule);
                return;
            }

            if (rule[rule.Length-1] == DIR_SEPARATOR)
            {
                if (pathValidator.IsValidName(rule, 0, rule.Length-1))
                {
                    // 'src/' stores directory name 'src'; a multi-segment value like '/src/' falls
                    // to the starts-with rule below.
                    rules.AddDirectoryContentByNameRule(rule.Substring(0, rule.Length-1));
                    return;
                }

                rules.AddStartsWithRule(rule);
                return;
            }

            rules.AddStartsWithRule(rule + DIR_SEPARATOR);
            // Example: '/src/a.cs' stores full path '/src/a.cs' and prefix '/src/a.cs/', covering
            // the item and anything beneath it.
            rules.AddFullPathRule(rule);
        }
    }
}
