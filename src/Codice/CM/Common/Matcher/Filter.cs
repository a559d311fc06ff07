using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// A set of path rules as written in ignore.conf, cloaked.conf and the like: one rule per
    /// call, a leading '!' makes it an exception rule, blank lines and '#' comments are skipped.
    /// PathMatcher decides a path against Matches and Exceptions.
    /// </summary>
    public class Filter
    {
        public Filter(
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            bool bMatchIgnoringCase)
        {
            mMatches = new Rules(pathComparer, pathComparison);
            mExceptions = new Rules(pathComparer, pathComparison);
            mRuleExtractor = new RuleExtractor(bMatchIgnoringCase);
        }

        public bool IsEmpty
        {
            get { return mMatches.IsEmpty && mExceptions.IsEmpty; }
        }

        internal Rules Matches { get { return mMatches; } }

        internal Rules Exceptions { get { return mExceptions; } }

        public void AddRule(string rule)
        {
            if (rule == null)
                return;

            rule = rule.Trim();

            if (rule.Length == 0 || rule[0] == StoredRulesFormat.COMMENT_PREFIX)
                return;

            if (rule[0] != EXCEPTION_PREFIX)
            {
                mRuleExtractor.ExtractRule(rule, mMatches);
                return;
            }

            rule = rule.Substring(1).Trim();

            if (rule.Length == 0)
                return;

            mRuleExtractor.ExtractRule(rule, mExceptions);
        }

        /// <summary>
        /// Merges the rules of another filter into this one; the other filter is not changed.
        /// </summary>
        public void AddFilter(Filter filter)
        {
            if (filter == null)
                return;

            mMatches.AddRules(filter.mMatches);
            mExceptions.AddRules(filter.mExceptions);
        }

        const char EXCEPTION_PREFIX = '!';

        readonly Rules mMatches;
        readonly Rules mExceptions;
        readonly RuleExtractor mRuleExtractor;
    }
}
