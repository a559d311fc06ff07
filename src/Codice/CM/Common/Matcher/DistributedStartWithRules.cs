using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Starts-with rules indexed by their first characters, so a path is only compared against
    /// the rules that share its prefix key instead of against every rule.
    /// </summary>
    internal class DistributedStartWithRules
    {
        internal static DistributedStartWithRules Build(
            List<string> rules,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            return new DistributedStartWithRules(
                DistributedRules.Build(rules, new StartKeyGenerator(), pathComparer),
                pathComparison);
        }

        internal bool Match(string path)
        {
            return GetLongestMatchLength(path) >= 0;
        }

        /// <summary>
        /// Length of the longest rule the path starts with, or -1 when none does.
        /// </summary>
        internal int GetLongestMatchLength(string path)
        {
            int result = -1;

            if (string.IsNullOrEmpty(path))
                return result;

            foreach (string rule in mRules.GetCandidates(path))
            {
                if (rule.Length <= result)
                    continue;

                if (path.StartsWith(rule, mPathComparison))
                    result = rule.Length;
            }

            return result;
        }

        DistributedStartWithRules(
            DistributedRules rules, StringComparison pathComparison)
        {
            mRules = rules;
            mPathComparison = pathComparison;
        }

        class StartKeyGenerator : IKeyGenerator
        {
            string IKeyGenerator.CalculateKey(string path, int keySize)
            {
                return path.Substring(0, keySize);
            }
        }

        readonly DistributedRules mRules;
        readonly StringComparison mPathComparison;
    }
}
