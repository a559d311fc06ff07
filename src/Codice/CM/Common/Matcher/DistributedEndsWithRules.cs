/*
 * Tells whether a path ends with any of a set of rules. It first narrows the rules to those whose
 * last characters equal the path's last characters, using a DistributedRules built with an
 * end-based key, then checks each candidate with EndsWith under the given comparison.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Ends-with rules indexed by their last characters, so a path is only compared against the
    /// rules that share its suffix key instead of against every rule.
    /// </summary>
    internal class DistributedEndsWithRules
    {
        internal static DistributedEndsWithRules Build(
            List<string> rules,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            return new DistributedEndsWithRules(
                DistributedRules.Build(rules, new EndKeyGenerator(), pathComparer),
                pathComparison);
        }

        internal bool Match(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            foreach (string rule in mRules.GetCandidates(path))
            {
                if (path.EndsWith(rule, mPathComparison))
                    return true;
            }

            return false;
        }

        DistributedEndsWithRules(
            DistributedRules rules, StringComparison pathComparison)
        {
            mRules = rules;
            mPathComparison = pathComparison;
        }

        class EndKeyGenerator : IKeyGenerator
        {
            string IKeyGenerator.CalculateKey(string path, int keySize)
            {
                // Takes the last keySize characters; for example "file.txt" with keySize 4 gives
                // ".txt". Rules are never shorter than keySize, because it is the shortest rule
                // length, and GetCandidates turns away shorter paths before calling here.
                return path.Substring(path.Length - keySize, keySize);
            }
        }

        readonly DistributedRules mRules;
        readonly StringComparison mPathComparison;
    }
}
