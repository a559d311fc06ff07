using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Lock
{
    /// <summary>
    /// Determines whether the given branch is excluded by a lock rule's exclusion list.
    /// The rules are evaluated by comparing the contents of the given branch (name) with the values
    /// specified at the exclusion list within the rule. 
    /// Some simple evaluation expressions are provided:
    /// * : Matches any branch name
    /// *name : Matches any branch name ending with 'name'
    /// name* : Matches any branch name starting with 'name'
    /// *name* : Matches any branch name containing with 'name'
    /// name : Branch is exactly the same as 'name'
    /// </summary>
    public static class LockExcludeBranches
    {
        /// <summary>
        /// A null branch is never excluded.
        /// </summary>
        public static bool IsExcludedBranch(BranchInfo branch, LockRule lockRule)
        {
            if (branch == null)
                return false;

            return IsExcludedBranchName(branch.Name, lockRule);
        }

        /// <summary>
        /// A null or empty name, a null rule or a null exclusion list means the branch is not
        /// excluded.
        /// </summary>
        public static bool IsExcludedBranchName(string branchName, LockRule lockRule)
        {
            if (string.IsNullOrEmpty(branchName))
                return false;

            if (lockRule == null)
                return false;

            if (lockRule.ExcludedBranches == null)
                return false;

            return Matches(branchName, lockRule.ExcludedBranches);
        }

        /// <summary>
        /// All checks here are case-sensitive. A pattern can match through more than one of the
        /// tests below.
        /// </summary>
        public static bool Matches(string branchName, List<string> excludedBranches)
        {
            foreach (string excludedBranch in excludedBranches)
            {
                if (string.IsNullOrEmpty(excludedBranch))
                    continue;

                // Matches anything
                if (excludedBranch[0] == '*' && excludedBranch.Length == 1)
                    return true;

                // *Name*
                if (excludedBranch[0] == '*' && excludedBranch[excludedBranch.Length - 1] == '*')
                {
                    // For "**" the middle part is "", and Contains("") is true, so "**" also
                    // excludes every branch.
                    string everythingExcept = excludedBranch.Substring(1, excludedBranch.Length - 2);
                    if (branchName.Contains(everythingExcept))
                        return true;
                }

                // *Name
                if (excludedBranch[0] == '*')
                {
                    string everythingExcept = excludedBranch.Substring(1);
                    if (branchName.EndsWith(everythingExcept))
                        return true;
                }

                // Name*
                if (excludedBranch[excludedBranch.Length - 1] == '*')
                {
                    string everythingExcept = excludedBranch.Substring(0, excludedBranch.Length - 1);
                    if (branchName.StartsWith(everythingExcept))
                        return true;
                }

                // A pattern without '*' must equal the branch name exactly.
                if (branchName.Equals(excludedBranch))
                    return true;
            }

            return false;
        }
    }
}
