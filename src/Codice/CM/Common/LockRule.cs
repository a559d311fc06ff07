using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// The lock rules of a repository: the rules themselves and the branches they do
    /// not apply to (null when none are excluded).
    /// </summary>
    [Serializable]
    public class LockRule
    {
        public string Rules { get { return mRules; } }
        public List<string> ExcludedBranches { get { return mExcludedBranches; } }

        public LockRule(string rules, List<string> excludedBranches)
        {
            mRules = rules;
            mExcludedBranches = excludedBranches;
        }

        string mRules;
        List<string> mExcludedBranches;
    }
}
