/*
 * Stores one set of parsed rules split by kind: comparer-based hash sets for exact lookups of
 * extensions, names, full paths and directory names, lists for prefixes, suffixes, fragments and
 * regexes, and a flag for the everything rule. Every add skips duplicates, and AddRules merges
 * another instance in. Starts-with and ends-with lists are turned on demand into Distributed rule
 * objects, cached, and dropped whenever their list may have grown. The caches use double-checked
 * locking over volatile fields so lock-free readers see a finished object.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    internal class Rules
    {
        /// <summary>
        /// pathComparer governs hash set membership and list duplicate checks; pathComparison is
        /// the StringComparison for prefix checks here and fragment searches in PathMatcher.
        /// </summary>
        internal Rules(IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            mPathComparer = pathComparer;
            mPathComparison = pathComparison;
            mExtensions = new HashSet<string>(pathComparer);
            mNames = new HashSet<string>(pathComparer);
            mFullPaths = new HashSet<string>(pathComparer);
            mDirectoriesContentByName = new HashSet<string>(pathComparer);
            mStartsWithPaths = new List<string>();
            mEndsWithPaths = new List<string>();
            mExpressions = new List<Regex>();
            mContainsFragments = new List<string>();
        }

        internal HashSet<string> Extensions { get { return mExtensions; } }
        internal HashSet<string> Names { get { return mNames; } }
        internal HashSet<string> FullPaths { get { return mFullPaths; } }
        internal IList<Regex> Expressions { get { return mExpressions; } }
        internal HashSet<string> DirectoriesContentByName { get { return mDirectoriesContentByName; } }
        internal bool ContainsEverythingRule { get { return mbContainsEverythingRule; } }
        internal List<string> ContainsFragments { get { return mContainsFragments; } }

        /// <summary>
        /// True only when every category is empty and there is no everything rule.
        /// </summary>
        internal bool IsEmpty
        {
            get
            {
                return (
                    mFullPaths.Count == 0 &&
                    mNames.Count == 0 &&
                    mExtensions.Count == 0 &&
                    mExpressions.Count == 0 &&
                    mDirectoriesContentByName.Count == 0 &&
                    mStartsWithPaths.Count == 0 &&
                    mEndsWithPaths.Count == 0 &&
                    !mbContainsEverythingRule &&
                    mContainsFragments.Count == 0);
            }
        }

        /// <summary>
        /// True when any everything, regex, fragment, extension, name or ends-with rule is present;
        /// full paths, starts-with prefixes and directory names do not count.
        /// </summary>
        internal bool HasPathIndependentRules
        {
            get
            {
                return mbContainsEverythingRule || 
                    mExpressions.Count > 0 ||
                    mContainsFragments.Count > 0 || 
                    mExtensions.Count > 0 ||
                    mNames.Count > 0 ||
                    mEndsWithPaths.Count > 0;
            }
        }

        public StringComparison PathComparison { get { return mPathComparison; } }

        /// <summary>
        /// The first check reads the volatile field without locking; the second, inside the lock,
        /// stops a thread that waited from building again.
        /// </summary>
        internal DistributedStartWithRules GetDistributedStartsWithPaths()
        {
            if (mDistributedStartsWithPaths != null)
                return mDistributedStartsWithPaths;

            lock (mDistributedStartsWithPathsInitLock)
            {
                if (mDistributedStartsWithPaths != null)
                    return mDistributedStartsWithPaths;

                mDistributedStartsWithPaths = DistributedStartWithRules.Build(
                    mStartsWithPaths, mPathComparer, mPathComparison);
                return mDistributedStartsWithPaths;
            }
        }

        /// <summary>
        /// Same double-checked pattern as the starts-with cache, with its own lock object.
        /// </summary>
        internal DistributedEndsWithRules GetDistributedEndsWithPaths()
        {
            if (mDistributedEndsWithPaths != null)
                return mDistributedEndsWithPaths;

            lock (mDistributedEndsWithPathsInitLock)
            {
                if (mDistributedEndsWithPaths != null)
                    return mDistributedEndsWithPaths;

                mDistributedEndsWithPaths = DistributedEndsWithRules.Build(
                    mEndsWithPaths, mPathComparer, mPathComparison);
                return mDistributedEndsWithPaths;
            }
        }

        /// <summary>
        /// path is normalised to end in '/', with null or empty becoming '/'. Example: '/src'
        /// becomes '/src/', and a full path '/src/a.cs' returns true; a starts-with entry exactly
        /// equal to '/src/' is skipped, so that entry alone gives false.
        /// </summary>
        internal bool HasPathRulesStartingWith(string path)
        {
            path = GetDirectoryPath(path);

            foreach (string fullPath in mFullPaths)
            {
                if (fullPath.StartsWith(path, mPathComparison))
                    return true;
            }

            foreach (string startsWithPath in mStartsWithPaths)
            {
                if (startsWithPath == path)
                    continue;

                if (startsWithPath.StartsWith(path, mPathComparison))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The everything flag is OR-ed in and each kind is copied without duplicates; an empty
        /// source returns early and changes nothing.
        /// </summary>
        internal void AddRules(Rules rules)
        {
            if (rules.IsEmpty)
                return;

            mbContainsEverythingRule |= rules.mbContainsEverythingRule;
            AddNonDuplicatedRules(rules.mFullPaths, mFullPaths);
            AddNonDuplicatedRules(rules.mNames, mNames);
            AddNonDuplicatedRules(rules.mExtensions, mExtensions);
            AddNonDuplicatedRules(rules.mStartsWithPaths, mStartsWithPaths);
            AddNonDuplicatedRules(rules.mEndsWithPaths, mEndsWithPaths);
            AddNonDuplicatedRules(rules.mDirectoriesContentByName, mDirectoriesContentByName);
            AddNonDuplicatedRules(rules.mExpressions, mExpressions);
            AddNonDuplicatedRules(rules.mContainsFragments, mContainsFragments);

            // A cache is dropped when the source had entries of its kind, even if all were
            // duplicates, and is rebuilt on next use.
            if (rules.mEndsWithPaths.Count > 0)
                mDistributedEndsWithPaths = null;

            if (rules.mStartsWithPaths.Count > 0)
                mDistributedStartsWithPaths = null;
        }

        internal void AddEverythingRule()
        {
            mbContainsEverythingRule = true;
        }

        internal void AddFullPathRule(string path)
        {
            AddNonDuplicatedRule(path, mFullPaths);
        }

        internal void AddNameRule(string name)
        {
            AddNonDuplicatedRule(name, mNames);
        }

        internal void AddExtensionRule(string extension)
        {
            AddNonDuplicatedRule(extension, mExtensions);
        }

        internal void AddDirectoryContentByNameRule(string name)
        {
            AddNonDuplicatedRule(name, mDirectoriesContentByName);
        }

        /// <summary>
        /// The cache is cleared after every add, duplicate or not, so the next lookup rebuilds it.
        /// </summary>
        internal void AddStartsWithRule(string rule)
        {
            AddNonDuplicatedRule(rule, mStartsWithPaths);
            mDistributedStartsWithPaths = null;
        }

        internal void AddEndsWithRule(string rule)
        {
            AddNonDuplicatedRule(rule, mEndsWithPaths);
            mDistributedEndsWithPaths = null;
        }

        internal void AddRegexRule(Regex exp)
        {
            AddNonDuplicatedRule(exp, mExpressions); 
        }

        internal void AddContainsRule(string rule)
        {
            AddNonDuplicatedRule(rule, mContainsFragments);
        }

        /// <summary>
        /// HashSet.Add ignores a value the set's comparer already holds, so no extra scan is
        /// needed.
        /// </summary>
        void AddNonDuplicatedRule(string rule, HashSet<string> rules)
        {
            // rules is hashset (read only) and it uses pathComparer. We don't need to check
            // for duplicities
            rules.Add(rule);
        }

        /// <summary>
        /// Linear scan using mPathComparer, so each add costs time proportional to the list length.
        /// </summary>
        void AddNonDuplicatedRule(string rule, IList<string> rules)
        {
            foreach (string ruleItem in rules)
            {
                if (mPathComparer.Equals(ruleItem, rule))
                    return;
            }

            rules.Add(rule);
        }

        /// <summary>
        /// Regexes count as duplicates when their pattern text is equal; RegexOptions are not
        /// compared.
        /// </summary>
        void AddNonDuplicatedRule(Regex rule, IList<Regex> rules)
        {
            string ruleExpression = rule.ToString();

            foreach (Regex existingrule in rules)
            {
                if (existingrule.ToString().Equals(ruleExpression))
                    return;
            }

            rules.Add(rule);
        }

        void AddNonDuplicatedRules(HashSet<string> rulesToAdd, HashSet<string> rules)
        {
            foreach (string rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }

        void AddNonDuplicatedRules(IList<string> rulesToAdd, IList<string> rules)
        {
            foreach (string rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }

        void AddNonDuplicatedRules(IList<Regex> rulesToAdd, IList<Regex> rules)
        {
            foreach (Regex rule in rulesToAdd)
            {
                AddNonDuplicatedRule(rule, rules);
            }
        }

        /// <summary>
        /// Empty input maps to the root '/' and any other path gets a trailing '/' unless it has
        /// one, so prefix tests stop at segment boundaries.
        /// </summary>
        static string GetDirectoryPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return '/'.ToString();
            }
            if (path[path.Length-1] == '/')
            {
                return path;
            }
            return path + '/';
        }

        readonly HashSet<string> mExtensions;
        readonly HashSet<string> mNames;
        readonly HashSet<string> mFullPaths;
        readonly HashSet<string> mDirectoriesContentByName;
        readonly List<string> mStartsWithPaths;
        readonly List<string> mEndsWithPaths;
        readonly IList<Regex> mExpressions;
        readonly List<string> mContainsFragments;

        readonly IEqualityComparer<string> mPathComparer;
        readonly StringComparison mPathComparison;

        /// <summary>
        /// volatile so readers that skip the locks see writes made by other threads.
        /// </summary>
        volatile bool mbContainsEverythingRule;
        /// <summary>
        /// null means not built yet or cleared by an add.
        /// </summary>
        volatile DistributedStartWithRules mDistributedStartsWithPaths;
        volatile DistributedEndsWithRules mDistributedEndsWithPaths;

        /// <summary>
        /// Separate lock objects let the two caches be built independently.
        /// </summary>
        object mDistributedStartsWithPathsInitLock = new object();
        object mDistributedEndsWithPathsInitLock = new object();
    }
}
