/*
 * Extracts task numbers from branch specs by taking the name through BranchSpec.GetName and
 * stripping a configured prefix. Every prefix test ignores case under the invariant culture.
 * GetTaskNumbers applies this to a list, dropping branches without the prefix and duplicate
 * numbers while keeping first-seen order.
 */
using System.Collections.Generic;

using HalBot.Configuration;

namespace HalBot
{
    static class ProductBranch
    {
        /// <summary>
        /// Example: a name "scm1234" with prefix "scm" returns "1234". "SCM1234" also matches, and
        /// the rest keeps its original casing. A name without the prefix returns null, and a name
        /// equal to the prefix returns an empty string.
        /// </summary>
        internal static string GetTaskNumber(string branch, string plasticBranchPrefix)
        {
            string branchName = BranchSpec.GetName(branch);

            if (StartsWithPrefix(branchName, plasticBranchPrefix))
                return GetTaskNumberForProduct(branchName, plasticBranchPrefix);

            return null;
        }

        internal static List<string> GetTaskNumbers(List<string> branches, string plasticBranchPrefix)
        {
            List<string> tasks = new List<string>();

            foreach (string branch in branches)
            {
                string task = GetTaskNumber(branch, plasticBranchPrefix);

                // Both null and empty results are skipped, so branches that are exactly the prefix
                // add nothing.
                if (string.IsNullOrEmpty(task))
                    continue;

                if (!tasks.Contains(task))
                    tasks.Add(task);
            }

            return tasks;
        }

        internal static bool ShouldBeProcessed(string branch, string branchPrefix)
        {
            string branchName = BranchSpec.GetName(branch);

            return StartsWithPrefix(branchName, branchPrefix);
        }

        internal static bool IsPlasticBranch(string branch, HalBotConfiguration config)
        {
            return StartsWithPrefix(BranchSpec.GetName(branch), config.Plastic.PlasticBranchPrefix);
        }

        static bool StartsWithPrefix(string branchName, string prefix)
        {
            return branchName.StartsWith(prefix,
                System.StringComparison.InvariantCultureIgnoreCase);
        }

        static string GetTaskNumberForProduct(string branchName, string productPrefix)
        {
            return branchName.Substring(productPrefix.Length);
        }
    }
}
