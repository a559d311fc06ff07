/*
 * Groups rules into buckets keyed by a fixed-size slice that a key generator cuts from each rule,
 * so a lookup returns only the bucket whose key equals the same slice of the path. The instance
 * keeps the generator used in Build, so paths are cut exactly as rules were. The dictionary uses
 * the given comparer to match keys.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Groups rules by a key of the same size for all of them (the length of the shortest rule,
    /// up to MAX_KEY_SIZE). A path is looked up by the key computed the same way from the path.
    /// </summary>
    internal class DistributedRules
    {
        internal static DistributedRules Build(
            List<string> rules,
            IKeyGenerator keyGenerator,
            IEqualityComparer<string> pathComparer)
        {
            // The key size is the shortest rule length capped at 8, so a key can be cut from every
            // rule; for example, rules "ab" and "abcdef" give size 2. An empty rule makes it 0,
            // and then all rules share one key.
            int keySize = MAX_KEY_SIZE;
            foreach (string rule in rules)
            {
                if (rule.Length < keySize)
                    keySize = rule.Length;
            }

            Dictionary<string, List<string>> rulesByKey =
                new Dictionary<string, List<string>>(pathComparer);

            foreach (string rule in rules)
            {
                string key = keyGenerator.CalculateKey(rule, keySize);

                List<string> keyRules;
                if (!rulesByKey.TryGetValue(key, out keyRules))
                {
                    keyRules = new List<string>();
                    rulesByKey.Add(key, keyRules);
                }

                keyRules.Add(rule);
            }

            return new DistributedRules(rulesByKey, keyGenerator, keySize);
        }

        internal IEnumerable<string> GetCandidates(string path)
        {
            // Every rule is at least key size long, so a shorter path cannot start or end with any
            // of them.
            if (mRulesByKey.Count == 0 || path.Length < mKeySize)
                return EMPTY;

            List<string> result;
            if (!mRulesByKey.TryGetValue(
                    mKeyGenerator.CalculateKey(path, mKeySize), out result))
                return EMPTY;

            return result;
        }

        DistributedRules(
            Dictionary<string, List<string>> rulesByKey,
            IKeyGenerator keyGenerator,
            int keySize)
        {
            mRulesByKey = rulesByKey;
            mKeyGenerator = keyGenerator;
            mKeySize = keySize;
        }

        const int MAX_KEY_SIZE = 8;
        static readonly string[] EMPTY = new string[0];

        readonly Dictionary<string, List<string>> mRulesByKey;
        readonly IKeyGenerator mKeyGenerator;
        readonly int mKeySize;
    }
}
